using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ValroLor {
/// <summary>
/// Holds no per-call state in its own fields: each lookup builds its own ContactState, queues and
/// fetch client, and the static endpointBase is the only value that outlives a call.
/// </summary>
public static class FairWebsiteEnrichment {
/// <summary>
/// MaxContacts (20) is how many findings are listed, and it also caps the JSON-LD scripts read per
/// page. MaxRawContacts (200) caps the findings collected, and it also serves as a line-length
/// threshold in CreditScope and as the label gap for tel: links. MaxContactLinks (400) caps the
/// links kept per page and is the label gap for credit links. EvidenceLength (160) bounds every
/// evidence text. CreditLines (10) is how long a credit scope lasts and also the rank penalty for
/// pages in another language.
/// </summary>
const int MaxContacts = 20, MaxRawContacts = 200, MaxContactLinks = 400, EvidenceLength = 160, CreditLines = 10;
// Building blocks of an e-mail address, including the bracketed "[at]" and
// "(dot)" forms sites use to keep crawlers off.
const string EmailLocal = "[A-Za-z0-9](?:[A-Za-z0-9._%+\\-]{0,62}[A-Za-z0-9_%+\\-])?";
/// <summary>
/// One DNS label of 1 to 63 characters that starts and ends with a letter or digit, so "-acme" or
/// "acme-" never form part of a domain.
/// </summary>
const string EmailLabel = "[A-Za-z0-9](?:[A-Za-z0-9\\-]{0,61}[A-Za-z0-9])?";
/// <summary>
/// Accepts a plain "@", or "at" or "@" inside any opening and closing bracket with at most one
/// space on each side. The brackets need not be a matching pair, so "info (at] acme" is still read.
/// </summary>
const string EmailAt = "(?:\\s?[\\[\\(\\{<]\\s?(?:at|@)\\s?[\\]\\)\\}>]\\s?|@)";
/// <summary>
/// The same form for the dot, so "acme [dot] com" and "acme(.)com" both count as a dot between
/// labels.
/// </summary>
const string EmailDot = "(?:\\s?[\\[\\(\\{<]\\s?(?:dot|\\.)\\s?[\\]\\)\\}>]\\s?|\\.)";
/// <summary>
/// One mebibyte. It is checked against the character count and the UTF-8 byte count of a page, and
/// inside PublicWebsiteFetch against the raw and the decompressed body.
/// </summary>
const int MaxPageBytes = 1048576;
/// <summary>
/// Both lookups measure this budget with their own stopwatch, and PublicWebsiteFetch measures it
/// again from its own construction, so whichever clock runs out first ends the work.
/// </summary>
const int MaxElapsedMs = 20000;
/// <summary>
/// The options shared by most patterns: case is ignored and matching does not depend on the current
/// culture.
/// </summary>
const RegexOptions Rules = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

/// <summary>
/// Matches a whole meta tag carrying http-equiv="refresh". Each attribute scan is bounded to 2048
/// characters so a huge or broken tag cannot make the match run long.
/// </summary>
static readonly Regex MetaRefresh = new Regex("<meta\\b[^>]{0,2048}?\\bhttp-equiv\\s*=\\s*[\"']?\\s*refresh\\b[^>]{0,2048}>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

// Every checked page costs a connection, so at most four pages are read and the
// pages most likely to carry contact details are read first.
const int MaxPages = 4;
/// <summary>
/// Matched against the padded output of Words, so each Latin word must stand whole between spaces
/// ("contacts" matches, "contactless" does not). The CJK alternatives are not padded because they
/// can sit inside a longer run of letters.
/// </summary>
static readonly Regex ContactPageWords = new Regex(" (?:contact|contacts|contactus|contacto|contactos|contactenos|contactanos|contatti|contattaci|contato|contatos|contactez|kontakt|kontakte|kontaktieren|kontakty|iletisim|контакты|контакт|lianxi|lianxiwomen|lianxifangshi|lxwm|lxfs|get in touch|reach us) |联系|聯繫|聯絡|お問い合わせ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// Words turns separators into single spaces, so a path such as "/legal-notice/" becomes " legal
/// notice " and matches the two-word phrase.
/// </summary>
static readonly Regex ImprintPageWords = new Regex(" (?:impressum|imprint|legal notice|legal notices|legal information|legal info|mentions legales|aviso legal|note legali|colophon|colofon|site notice) ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// Lowest of the three page kinds: an about page is read only when no contact or imprint page
/// outranks it.
/// </summary>
static readonly Regex AboutPageWords = new Regex(" (?:about|aboutus|company|company profile|our company|who we are|chi siamo|azienda|quienes somos|nosotros|empresa|uber uns|ueber uns|unternehmen|qui sommes nous|entreprise|societe|sobre nos|profile|gongsi|guanyu|guanyuwomen|gywm|gsjj|jianjie) |关于|關於|公司简介|公司介绍|企业简介|公司概况", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// Checked after the contact words but before the imprint and about words, so "/company/news" is
/// refused while "/news/contact" still ranks as a contact page.
/// </summary>
static readonly Regex NotContactPageWords = new Regex(" (?:news|blog|event|events|press|media|product|products|catalog|catalogue|career|careers|job|jobs|download|downloads|gallery|video|videos|exhibition|exhibitions|certificate|certificates|honor|honour|culture|history|faq|privacy|cookie|cookies|terms|search) |新闻|产品|下载|招聘|视频", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// Tests one class token or file name as a whole. An optional icon-set prefix comes first, then the
/// kind word captured as "word", then any number of style suffixes. "fa-phone", "icon-envelope-o"
/// and "bi-telephone-fill" match, while "phone-number" does not because "number" is not a suffix.
/// </summary>
static readonly Regex IconToken = new Regex("^(?:(?:fa|fas|far|fab|fal|fad|bi|icon|icons|ico|iconfont|glyphicon|el-icon|ti|la|las|lab|lar|lni|ion|ion-ios|ion-md|mdi|icofont|uk-icon|dashicons|ri|im|flaticon|demo-icon|ic)[-_])?(?<word>telephone|cellphone|smartphone|phone|tel|mobile|call|whatsapp|wechat|weixin|wx|fax|envelope|email|mail|dianhua|shouji|chuanzhen|youxiang)(?:[-_](?:alt|alt2|square|o|fill|filled|outline|outlined|line|circle|round|rounded|solid|light|sharp|android|ios|handset|volume|vibrate|open|icon|logo|1|2|3))*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// Captures the key (email or telephone) and its value: either a flat array of up to 2000
/// characters with no nested brackets, or one string of up to 400 characters whose escapes are
/// kept.
/// </summary>
static readonly Regex JsonContact = new Regex("\"(email|telephone)\"\\s*:\\s*(\\[[^\\[\\]]{0,2000}\\]|\"(?:[^\"\\\\]|\\\\.){0,400}\")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// Each quoted string inside the captured value, so an array of addresses yields one item per
/// string.
/// </summary>
static readonly Regex JsonString = new Regex("\"((?:[^\"\\\\]|\\\\.){0,400})\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

// Labels that say what a number or address is there for. A word-character check
// on each side keeps "submit", "return" and "builder" from being read as the
// "tel", "ext" and "ip" inside them. "Web" is an "other" label: what decides
// between an address and a number is the value itself. Agency signatures are a
// label too, so a designer's number and address are never read as the company's.
static readonly Regex ContactLabels = new Regex("(?<fax>(?<![\\p{L}\\p{Nd}])(?:telefax|fax|faks|t[ée]l[ée]copie)(?:\\.?\\s?(?:no|nr|number)\\.?)?(?![\\p{L}\\p{Nd}])|传真|傳真|(?<![\\p{L}\\p{Nd}])f(?=\\s?:))" +
    "|(?<whatsapp>(?<![\\p{L}\\p{Nd}])(?:whats\\s?app|wa(?=\\s?:))(?![\\p{L}\\p{Nd}]))" +
    "|(?<wechat>(?<![\\p{L}\\p{Nd}])(?:we\\s?chat|weixin)(?:\\s?id)?(?![\\p{L}\\p{Nd}])|微信号|微信)" +
    "|(?<phone>(?<![\\p{L}\\p{Nd}])(?:t[ée]l[ée]phone|telephone|telefon|telefono|tel[ée]fono|telefone|telf|tfno|tlfn|tlf|t[ée]l|tel|phones|phone|ph|mobiles|mobile|mobil|mob|cellphone|cellular|cell|celular|m[óo]vil|cellulare|handy|gsm|hotline|call\\s+us|call|contact\\s+us|contact|kontakt|contacto|contatto|тел(?:ефон)?)(?:\\.?\\s?(?:no|nr|num|number)\\.?)?(?![\\p{L}\\p{Nd}])|电话|電話|手机|手機|座机|热线|联系方式|联系人|전화|(?<![\\p{L}\\p{Nd}])[tpm](?=\\s?:))" +
    "|(?<agency>(?<![\\p{L}\\p{Nd}])(?:(?:web\\s?)?design(?:ed)?(?:\\s+(?:and|&)\\s+developed)?\\s+by|website\\s+by|site\\s+by|seo\\s+by|developed(?:\\s+(?:and|&)\\s+maintained)?\\s+by|maintained\\s+by|created\\s+by|built\\s+by|hosted\\s+by|hosting(?:\\s+provider)?(?=\\s?:)|web\\s?design|webdesign|realizzat[oa]\\s+da|sviluppat[oa]\\s+da|ospitat[oa]\\s+da|sito\\s+(?:web\\s+)?(?:realizzato|creato)|credits(?=\\s?:)|r[ée]alis[ée]\\s+par|r[ée]alisation(?=\\s?:)|conception(?:\\s+et\\s+r[ée]alisation)?(?=\\s?:)|con[çc]u\\s+(?:et\\s+d[ée]velopp[ée]\\s+)?par|d[ée]velopp[ée]\\s+(?:et\\s+(?:est\\s+)?maintenu\\s+)?par|maintenu\\s+par|r[ée]f[ée]renc[ée]\\s+par|h[ée]berg[ée]\\s+par|h[ée]bergeur|h[ée]bergement(?=\\s?:)|dise[ñn](?:o|ado)\\s+(?:web\\s+)?por|desarrollad[oa]\\s+por|alojad[oa]\\s+por|erstellt\\s+von|umsetzung|realisierung(?=\\s?:)|programmierung(?=\\s?:)|gehostet\\s+(?:bei|von))(?![\\p{L}\\p{Nd}])|技术支持|技術支持|网站建设|网站制作|网站设计|建站|设计制作|网站维护)" +
    "|(?<other>(?<![\\p{L}\\p{Nd}])(?:e-?mail|mail|address|addr|adresse|indirizzo|direcci[óo]n|endere[çc]o|anschrift|add(?=\\s?:)|zip(?:\\s?code)?|post\\s?code|postal(?:\\s?code)?|plz|cap(?=\\s?:)|cep|p\\.?\\s?o\\.?\\s?box|vat|iva|p\\.\\s?iva|tva|ust(?:-?id(?:nr)?)?|tax|cif|nif|siret|siren|rcs|rea|hrb|hra|reg(?:istration)?|registro|registered|company\\s+(?:no|number)|codice\\s+fiscale|c\\.\\s?f|capitale|iban|swift|bic|bank|account|qq|skype|web(?:site)?|www|https?|price|preis|prix|prezzo|precio|eur|usd|rmb|cny|date|datum|fecha|sku|oem|item|model|article|ref|[eawq](?=\\s?:))(?![\\p{L}\\p{Nd}])|邮箱|邮件|电邮|地址|邮编|税号|备案|统一社会信用代码|[€$¥£])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
// What may sit between two labels for them to share one number, as in
// "Fax | WhatsApp: 30410123456".
static readonly Regex ChainGap = new Regex("^[\\s/&,+|:\\-–.()、]*(?:(?:or|and|und|et|e|y|o|ou|和|及|与|或)[\\s/&,+|:\\-–.()、]*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// Credit phrases that count wherever they stand on the line. Any other agency label must also pass
/// the position test in CreditScope.
/// </summary>
static readonly Regex PlainCredit = new Regex("^(?:website\\s+by|site\\s+by|seo\\s+by|web\\s?design|webdesign|hosting|credits|h[ée]berg|r[ée]alisation|conception|r[ée]f[ée]renc|umsetzung|realisierung|programmierung|gehostet|sito|技术支持|技術支持|网站建设|网站制作|网站设计|建站|设计制作|网站维护)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// A word naming the site. When one appears before a credit phrase, as in "Site: designed by", the
/// phrase counts even mid-line.
/// </summary>
static readonly Regex SiteWord = new Regex("(?<![\\p{L}])(?:site|website|webseite|sito|sitio|web|page|homepage)(?![\\p{L}])|网站", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
// The content part may end on any letter or digit so that a two-letter top-level
// domain is caught whole, while the extra boundaries keep a sentence from
// running on into the address.
static readonly Regex EmailText = new Regex("(?<![A-Za-z0-9._%+\\-])" + EmailLocal + EmailAt + EmailLabel + "(?:" + EmailDot + EmailLabel + ")+" +
    "(?![A-Za-z0-9\\-]|" + EmailDot + EmailLabel + ")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
// "xxx at yyy dot com" written out in words, which sites do to stop crawlers.
// A match whose first word is an ordinary sentence word is skipped, so a
// sentence cannot be mistaken for an address by this form alone.
static readonly Regex EmailWords = new Regex("(?<![A-Za-z0-9._%+\\-])" + EmailLocal + "\\s+at\\s+" + EmailLabel + "(?:\\s+dot\\s+" + EmailLabel + ")+" +
    "(?![A-Za-z0-9\\-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// Compared with the first word of an EmailWords match. "email us at acme dot com" yields the
/// candidate "us at acme dot com", whose first word "us" is listed, so it is skipped.
/// </summary>
static readonly HashSet<string> SentenceWords = new HashSet<string>("us me you we them him her it or and to email mail contact reach write find visit available located".Split(' '), StringComparer.OrdinalIgnoreCase);

/// <summary>
/// A run not preceded by a letter, digit or URL punctuation (which keeps query values and IDs out),
/// optionally opened by "+" or a bracketed country code. It then starts with a digit, has 5 to 30
/// digits, spaces, hyphens, dashes, dots or brackets, and ends with a digit not followed by a
/// letter, digit or @. "+86 371 6789 1234" is one candidate.
/// </summary>
static readonly Regex NumberCandidate = new Regex("(?<![0-9A-Za-z+@/=_#&?%])(?:\\(\\s?\\+[0-9]{1,4}\\s?\\)\\s?|\\+\\s?)?\\(?[0-9][0-9\\s\\-–.()]{5,30}[0-9](?![0-9A-Za-z@])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// Rejects a whole candidate that is a year-month-day date, a day-month-year date or a span of two
/// years, since each of these looks like an eight-digit number.
/// </summary>
static readonly Regex DateLike = new Regex("^\\s*(?:(?:19|20)[0-9]{2}\\s?[-./–]\\s?[0-9]{1,2}\\s?[-./–]\\s?[0-9]{1,2}|[0-9]{1,2}\\s?[-./]\\s?[0-9]{1,2}\\s?[-./]\\s?(?:19|20)[0-9]{2}|(?:19|20)[0-9]{2}\\s?[-–]\\s?(?:19|20)[0-9]{2})\\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// Anchored with \G at the end of the WeChat label. An optional "id", "no.", 号 or "account" may
/// follow, then a colon is required. The ID is a letter followed by 5 to 19 letters, digits,
/// hyphens or underscores, and it may not run on into an @ or a ".letter" domain ending.
/// </summary>
static readonly Regex WeChatId = new Regex("\\G(?:\\s?(?:id|no\\.?|号|號|account))?\\s?:\\s?(?<id>[A-Za-z][-_A-Za-z0-9]{5,19})(?![-_A-Za-z0-9@])(?!\\.[A-Za-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// After a "(WeChat icon)" marker the colon is optional, since the icon already says what follows.
/// </summary>
static readonly Regex WeChatIdAfterIcon = new Regex("\\G\\s?:?\\s?(?<id>[A-Za-z][-_A-Za-z0-9]{5,19})(?![-_A-Za-z0-9@])(?!\\.[A-Za-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
// A WeChat ID is otherwise nothing but letters, so prose next to the label
// could be read as one. These words can never be an ID on their own.
static readonly HashSet<string> NotWeChatIds = new HashSet<string>("follow scan search contact please official account public subscribe click qrcode friend friends service services number mobile phone wechat weixin whatsapp email address".Split(' '), StringComparer.OrdinalIgnoreCase);

// "com.tw", "co.uk" and "edu.my" are three labels: the second-level words are
// the conventional qualifiers of a country's registry domains.
static readonly HashSet<string> GenericSecondLevel = new HashSet<string>("com net org gov edu co ac or ne go gob nic mil biz info".Split(' '), StringComparer.Ordinal);
// Public free-mail registries. These must never become a company's website
// domain or a designer's domain.
static readonly HashSet<string> FreeMail = new HashSet<string>("163.com 126.com 139.com 188.com yeah.net qq.com foxmail.com sina.com sina.cn sohu.com aliyun.com 21cn.com tom.com gmail.com googlemail.com yahoo.com ymail.com hotmail.com outlook.com live.com msn.com icloud.com me.com aol.com gmx.com gmx.de gmx.net web.de t-online.de mail.ru yandex.ru yandex.com libero.it virgilio.it tiscali.it alice.it hotmail.it orange.fr wanadoo.fr free.fr laposte.net naver.com daum.net hanmail.net rediffmail.com proton.me protonmail.com zoho.com".Split(' '), StringComparer.Ordinal);

static readonly Regex AssetEnding = new Regex("\\.(?:png|jpe?g|gif|svg|webp|bmp|ico|tiff?|avif|css|js|json|xml|php|aspx?|html?|woff2?|ttf|eot|otf|mp4|webm|mp3|pdf|zip)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
// Documentation and test addresses are rejected.
static readonly Regex PlaceholderDomain = new Regex("^(?:example|domain|yourdomain|your-domain|yoursite|your-site|yourcompany|your-company|mydomain|email|test|sample|website|sitename|company)\\.", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// Must match the whole local part: "john.doe" and "xxxx" are refused, while "johnson" is kept.
/// </summary>
static readonly Regex PlaceholderLocal = new Regex("^(?:test|user|name|username|yourname|your\\.name|youremail|your\\.email|your|someone|somebody|john\\.?doe|jane\\.?doe|first\\.?last|firstname\\.?lastname|xxx+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
// Addresses attached to error collectors, analytics, CDNs and generic registrars
// are not company mail, even when a checked HTML page links or prints them.
static readonly Regex InfrastructureDomain = new Regex("(?:^|\\.)(?:sentry\\.io|sentry-next\\.wixpress\\.com|wixpress\\.com|wix\\.com|godaddy\\.com|secureserver\\.net|w3\\.org|schema\\.org|googleapis\\.com|gstatic\\.com|google-analytics\\.com|googletagmanager\\.com|jquery\\.com|bootstrapcdn\\.com|fontawesome\\.com)$|sentry|cloudflare", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
/// <summary>
/// Automated and role mailboxes that never answer a buyer, matched against the whole local part.
/// </summary>
static readonly Regex NoReply = new Regex("^(?:no-?reply|no_reply|do-?not-?reply|donotreply|mailer-daemon|postmaster|abuse|hostmaster)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
// Single-word mailboxes that say what the account is for. Languages are
// covered because exhibitors' sites are published in the buyer's language,
// and "ventes" or "parts" is not weaker evidence than "sales" or "info".
static readonly Regex BusinessMailbox = new Regex("^(?:sales|sale|export|exports|info|information|purchas|procure|inquir|enquir|contact|service|overseas|trade|trading|international|intl|marketing|market|office|mail|business|order|quote|rfq|import|foreign|commercial|vertrieb|verkauf|vendit|venta|commerci|ventes|kontakt|parts|spare|support|customer|cs|hello|admin)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
// Mailboxes that identify a person or an internal function rather than the company.
static readonly Regex NonBusinessMailbox = new Regex("^(?:privacy|dpo|gdpr|datenschutz|jobs|job|career|careers|hr|recruit|recruiting|recruitment|cv|webmaster|press|media)(?:$|[._\\-0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

/// <summary>
/// The culture used for every number format and parse in this class.
/// </summary>
static readonly CultureInfo IC = CultureInfo.InvariantCulture;
/// <summary>
/// The single letters "s", "r" and "l" drop a legal form that reaches Words as separate letters
/// rather than collapsed into "srl".
/// </summary>
static readonly HashSet<string> LegalWords = new HashSet<string>(new[] { "gmbh", "srl", "s", "r", "l", "ltd", "limited", "inc", "incorporated", "corp", "corporation", "co", "company", "llc", "ag", "sa", "sas", "spa", "se", "bv", "kg" }, StringComparer.Ordinal);
/// <summary>
/// Used by Distinctive: a name built only from these trade and place words is shared by too many
/// companies to prove anything on its own.
/// </summary>
static readonly HashSet<string> GenericIdentityWords = new HashSet<string>("industrial industry industries component components hydraulic hydraulics pump pumps filter filters filtration part parts machinery machine machines engine engines motor motors auto automotive equipment engineering precision system systems service services solution solutions product products manufacturing manufacturer agricultural agriculture trading trade global international group company corporation limited italia italy france germany deutschland china india europe european uk usa united states kingdom holding holdings".Split(' '), StringComparer.Ordinal);
/// <summary>
/// Words that may follow a brand in the company name while the domain still carries only the brand,
/// as in "Acme Italia" at acme.it.
/// </summary>
static readonly HashSet<string> RegionalQualifiers = new HashSet<string>("italia italy france germany deutschland china india europe european uk usa us united states kingdom international group holding holdings".Split(' '), StringComparer.Ordinal);
/// <summary>
/// Two-label endings that count as one suffix, so "acme.co.uk" keeps three labels and its brand
/// label is "acme".
/// </summary>
static readonly HashSet<string> CompoundDomainSuffixes = new HashSet<string>("co.uk com.au co.nz com.br co.jp co.in co.za com.cn com.tr com.mx co.id com.ar co.kr co.il co.ke com.sg com.hk".Split(' '), StringComparer.Ordinal);

/// <summary>
/// A link found on a contact page, with enough surrounding text to tell whose contact it is.
/// </summary>
sealed class ContactLink {
    /// <summary>
    /// The raw href attribute, not yet resolved or decoded.
    /// </summary>
    public string Url = "";
    /// <summary>
    /// The visible text inside the link, collected while at most 256 characters have been read,
    /// including any icon marker.
    /// </summary>
    public string Text = "";
    // The text before the link, plus where the link itself lands on its line.
    public string Before = "";
    /// <summary>
    /// Line is the index of the link's line in ContactPage.Text split on '\n'. Column is the
    /// collapsed length of that line before the link. Both are compared with the offsets
    /// CreditScope returns.
    /// </summary>
    public int Line, Column;
}
// Contact details published where only a machine reads them, such as JSON-LD.
sealed class StructuredContact {
    /// <summary>
    /// Kind is "email" or "phone". Value is the decoded JSON string with any mailto: or tel: prefix
    /// removed. Evidence is the clipped key-value pair.
    /// </summary>
    public string Kind = "", Value = "", Evidence = "";
}
/// <summary>
/// A contact page as read by ReadContactPage. Title is filled in afterwards from Parse.
/// </summary>
sealed class ContactPage {
    /// <summary>
    /// Refresh is the raw destination of the first meta refresh, or "" when the page has none.
    /// </summary>
    public string Title = "", Text = "", Refresh = "";
    /// <summary>
    /// At most MaxContactLinks links, taken only from visible markup.
    /// </summary>
    public List<ContactLink> Links = new List<ContactLink>();
    /// <summary>
    /// At most 40 values, taken from at most 20 JSON-LD scripts.
    /// </summary>
    public List<StructuredContact> Structured = new List<StructuredContact>();
    // E-mail addresses wrapped by the page host's obfuscation script; they can
    // only be seen in a browser, never by reading the markup.
    public bool ProtectedEmail;
}
/// <summary>
/// Rank is -1 for a refresh destination, 0 for contact, 1 for imprint and 2 for about pages, plus
/// 10 for a page in another language section. Order is the insertion counter that breaks ties, so
/// equal ranks are read in the order they were found.
/// </summary>
sealed class ContactCandidate {
    public Uri Url; public int Rank, Order;
}
// What one contact lookup has found so far.
sealed class ContactState {
    public string OwnDomain = "";
    // Domains of designers and hosts credited on the site; their addresses are
    // not the company's.
    public HashSet<string> AgencyDomains = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Raw findings in discovery order; FinishContacts orders and limits them.
    /// </summary>
    public List<FairContactFinding> Found = new List<FairContactFinding>();
    public HashSet<string> Keys = new HashSet<string>(StringComparer.Ordinal);
    // Contact pages whose addresses are hidden from automated readers.
    public List<string> ProtectedPages = new List<string>();
    /// <summary>
    /// Once 200 findings exist, every Add method and both extraction loops return without adding
    /// more.
    /// </summary>
    public bool Full { get { return Found.Count >= MaxRawContacts; } }
}
/// <summary>
/// A link as seen by Parse for the product lookup.
/// </summary>
sealed class Link {
    public string Url = "";
    public string Text = "";
}
/// <summary>
/// Restricted marks an access challenge, login, refresh or similar page whose content must not be
/// used.
/// </summary>
sealed class Page {
    public bool Restricted;
    public string Title = "", Text = "";
    public List<Link> Links = new List<Link>();
}
/// <summary>
/// Hidden marks an element whose content is not read (head, hidden attributes or styles, and in
/// Parse also form). NoEvidence marks nav and footer, whose text Parse leaves out of the body.
/// </summary>
sealed class Element {
    public string Name;
    public bool Hidden, NoEvidence;
}

/// <summary>
/// Uses the built-in client. WwwVariants lets redirects and links move between the www and bare
/// spellings of the host.
/// </summary>
public static FairContactResult FindContacts(FairExhibitor exhibitor, Func<bool> cancelled) {
    Stopwatch clock = Stopwatch.StartNew();
    // Combines caller cancellation with a 20-second clock that starts before the first fetch and
    // stays the same when the client is replaced.
    Func<bool> stop = () => Cancelled(cancelled) || clock.ElapsedMilliseconds >= MaxElapsedMs;
    // The lambdas below capture the variable http, not the object, so after the reset action
    // replaces it, later fetches and LastUrl use the new client.
    PublicWebsiteFetch http = new PublicWebsiteFetch(stop) { WwwVariants = true };
    // The reset action gives a fresh client with an empty home and a request count of zero.
    // Without it the http retry would be resolved against the failed https origin, which refuses a
    // move from https to http.
    return ContactsCore(exhibitor, url => http.Fetch(url), cancelled, () => http.LastUrl,
        () => { http = new PublicWebsiteFetch(stop) { WwwVariants = true }; });
}

/// <summary>
/// With an injected fetch there is no final address, so each page counts as coming from the address
/// that was requested, and no transport is reset on the http retry.
/// </summary>
public static FairContactResult FindContacts(FairExhibitor exhibitor, Func<string, string> fetch, Func<bool> cancelled) {
    if (fetch == null) throw new ArgumentNullException("fetch");
    return ContactsCore(exhibitor, fetch, cancelled, null, null);
}

/// <summary>
/// Reads pages one at a time, starting at the home page, then choosing each next page from the
/// ranked candidates found so far, up to MaxPages. A failure on the first page, a transport
/// failure, the request limit, cancellation or the time limit ends the lookup. Other failures on
/// later pages are counted and skipped. Contacts read before a stop are kept.
/// </summary>
static FairContactResult ContactsCore(FairExhibitor exhibitor, Func<string, string> fetch, Func<bool> cancelled, Func<string> finalUrl, Action plainHttpTransport) {
    // A missing exhibitor is a programming error rather than a lookup outcome, so it throws
    // instead of returning a summary.
    if (exhibitor == null) throw new ArgumentNullException("exhibitor");
    FairContactResult result = new FairContactResult();
    if (Cancelled(cancelled)) {
        result.Summary = "Contact lookup cancelled before any page was checked.";
        return result;
    }
    // No origin is given, so any public http or https address qualifies, but IP literals, local
    // names, login-like paths and file downloads return null.
    Uri published = ResolveTarget(exhibitor.Website, null, false, false);
    if (published == null) {
        result.Summary = string.IsNullOrWhiteSpace(exhibitor.Website) ? "No company website is recorded for this exhibitor, so no contacts were looked up." : "The recorded company website is not a supported public web address, so no contacts were looked up.";
        return result;
    }
    Uri home = published;
    // https is always tried first. The recorded http spelling is used only when the first https
    // request fails in transport.
    if (home.Scheme == "http") home = new UriBuilder(home) { Scheme = "https", Port = 443 }.Uri;
    Stopwatch elapsed = Stopwatch.StartNew();
    Action guard = () => Stop(cancelled, elapsed);
    // Taken from the published host, not from the https upgrade, so the http retry keeps the same
    // own domain.
    ContactState state = new ContactState { OwnDomain = RegistrableDomain(published.DnsSafeHost) };
    List<ContactCandidate> candidates = new List<ContactCandidate>();
    // tried holds the page keys already requested or chosen. read holds the keys of pages actually
    // parsed, so a redirect that lands on a page already read is not read twice.
    HashSet<string> tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    HashSet<string> read = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    List<string> notes = new List<string>();
    // tlsFailedHost is set once the https home has failed, so later https links to that host are
    // rewritten to http. language is the language section of the first page read.
    string status = null, tlsFailedHost = null, language = null;
    int pages = 0, failedPages = 0, order = 0;
    // forwarded is true when the current page was chosen as a refresh destination, so its language
    // section replaces the recorded one.
    bool leftover = false, forwarded = false;
    Uri next = home;
    try {
        // Each pass reads one page. pages is increased before the fetch, so a failed page still
        // uses up one of the four.
        while (next != null) {
            Stop(cancelled, elapsed);
            Uri target = next;
            next = null;
            // A failure on the home page aborts the whole lookup, because without it there is no
            // site to follow.
            bool first = pages == 0;
            pages++;
            // Recorded before fetching, so a link back to this page is not queued again even if
            // the fetch fails.
            tried.Add(PageKey(target));
            ContactPage page = null;
            Uri actual = null;
            try {
                string html;
                try {
                    html = fetch(target.AbsoluteUri);
                } catch (Exception ex) {
                    // A site recorded with http:// whose https spelling fails is read over plain http.
                    if (!first || published.Scheme != "http" || Cancelled(cancelled) || !TransportFailure(ex)) throw;
                    Stop(cancelled, elapsed);
                    // Remembers which host failed over https, so SameSiteTarget rewrites that
                    // host's https links to http from now on.
                    tlsFailedHost = target.DnsSafeHost;
                    if (plainHttpTransport != null) plainHttpTransport();
                    // home becomes the http address, so every later link and final address is
                    // checked against the plain-http origin.
                    home = published;
                    target = published;
                    tried.Add(PageKey(target));
                    html = fetch(target.AbsoluteUri);
                }
                Stop(cancelled, elapsed);
                // The character count is checked first because it is cheap. The byte count catches
                // text such as 600,000 CJK characters, which is 1.8 MB in UTF-8 and is refused.
                if (html == null || html.Length > MaxPageBytes || Encoding.UTF8.GetByteCount(html) > MaxPageBytes)
                    throw new InvalidOperationException("Company website page exceeds the 1 MB limit.");
                // With the built-in client, the address the redirects ended on is used, and it
                // must stay on home or its www spelling. Passing redirect as true skips the
                // file-extension test.
                actual = finalUrl == null ? target : ResolveTarget(finalUrl(), home, true, true);
                if (actual == null) throw new InvalidOperationException("The company website redirected outside its published host.");
                // The refresh tag is removed first because Parse marks any meta refresh as
                // Restricted. Parse is used here only for that flag and for the title.
                Page parsed = Parse(WithoutRefresh(html), guard);
                if (parsed.Restricted) throw new InvalidOperationException("The company website returned an access challenge, login or forwarding page.");
                // Reads the original markup, refresh included, so the refresh destination can be
                // followed as a candidate.
                page = ReadContactPage(html, guard);
                page.Title = parsed.Title;
            } catch (Exception ex) {
                // These cases end the lookup: the home page, cancellation, the time limit, a
                // transport failure or the request limit. Anything else on a later page, such as
                // an HTTP error, a non-HTML reply or a refused redirect, only counts as a failed
                // page.
                if (first || ex is OperationCanceledException || Cancelled(cancelled) || elapsed.ElapsedMilliseconds >= MaxElapsedMs || TransportFailure(ex) ||
                    ex.Message.StartsWith("Company website request limit", StringComparison.Ordinal)) throw;
                failedPages++;
            }
            // A page whose final address was already read is dropped, so two links that redirect
            // to the same page cost a fetch but are not read twice.
            if (page != null && !read.Add(PageKey(actual))) page = null;
            if (page != null) {
                tried.Add(PageKey(actual));
                // The first page read fixes the site's language. A page reached by a refresh
                // resets it, since refresh often forwards from a root to "/en/" or similar.
                if (language == null || forwarded) language = LanguageSection(actual);
                result.CheckedUrls.Add(actual.AbsoluteUri);
                // Identity is checked until one page confirms it. Unlike the product lookup, a
                // mismatch does not stop contacts from being collected; it only changes the
                // summary.
                if (!result.IdentityVerified) {
                    string identityName;
                    result.IdentityVerified = MatchesIdentity(exhibitor.Name, page.Title, page.Text, published, out identityName);
                }
                // The company's name words are passed so CreditScope can end a designer's credit
                // scope where the company names itself again.
                ExtractContacts(page, actual, state, CompanyWords(exhibitor.Name), guard);
                if (page.Refresh.Length > 0) {
                    Uri refresh = SameSiteTarget(page.Refresh, actual, home, tlsFailedHost);
                    // Rank -1 puts the refresh destination before any contact link found on the
                    // same page.
                    if (refresh != null) candidates.Add(new ContactCandidate { Url = refresh, Rank = -1, Order = order++ });
                    else notes.Add("A page forwards to another address that was not followed.");
                }
                foreach (ContactLink link in page.Links) {
                    Uri candidate = SameSiteTarget(link.Url, actual, home, tlsFailedHost);
                    // Skips addresses already tried or already queued, comparing page keys so that
                    // www and bare spellings of one page count as one.
                    if (candidate == null || tried.Contains(PageKey(candidate)) || candidates.Any(c => PageKey(c.Url) == PageKey(candidate))) continue;
                    int rank = ContactLinkRank(link, candidate);
                    if (rank < 0) continue;
                    // A page in a language the site was not read in comes after every same-language page.
                    string section = LanguageSection(candidate);
                    // Example: on a site read under "/en/", the link "/de/kontakt" ranks 0 + 10 =
                    // 10 and comes after an English about page at 2. Pages with no language folder
                    // are never penalised.
                    if (section.Length > 0 && section != language) rank += CreditLines;
                    candidates.Add(new ContactCandidate { Url = candidate, Rank = rank, Order = order++ });
                }
            }
            // Drops candidates that have since been read or chosen, for instance when they turned
            // out to be where a redirect landed.
            candidates.RemoveAll(c => tried.Contains(PageKey(c.Url)));
            // Checked after reading, so a fourth page is read but no fifth is chosen.
            if (candidates.Count > 0 && pages < MaxPages) {
                // Lowest rank first, and among equal ranks the one found first.
                ContactCandidate best = candidates.OrderBy(c => c.Rank).ThenBy(c => c.Order).First();
                candidates.Remove(best);
                next = best.Url;
                // Only a refresh destination (rank -1) marks the next page as forwarded.
                forwarded = best.Rank < 0;
            }
        }
        // Links left unread after four pages are reported only when the lookup ended normally.
        leftover = candidates.Count > 0;
    } catch (OperationCanceledException) {
        // Stop throws this only on cancellation, but a cancellation seen elsewhere can surface
        // this way too, so the status is chosen by checking the flag again.
        status = Cancelled(cancelled) ? "Contact lookup cancelled. Only contacts from pages read before cancelling are listed." : "The 20-second lookup limit was reached. Only contacts from pages read so far are listed.";
    } catch (Exception ex) {
        // The order matters: cancellation is reported first, then the time limit, which is
        // detected from the clock or from the "time limit" message Stop throws, and then a failure
        // before or after the first page was read.
        if (Cancelled(cancelled)) status = "Contact lookup cancelled. Only contacts from pages read before cancelling are listed.";
        else if (elapsed.ElapsedMilliseconds >= MaxElapsedMs || ex.Message.IndexOf("time limit", StringComparison.OrdinalIgnoreCase) >= 0) status = "The 20-second lookup limit was reached. Only contacts from pages read so far are listed.";
        else if (result.CheckedUrls.Count == 0) status = "Company website unavailable, restricted or outside the lookup limits. No contacts were read. " + FailureSummary(ex);
        else status = "Contact lookup is partial: a later page was unavailable or exceeded the lookup limits. " + FailureSummary(ex);
    }
    // Runs on every outcome, so contacts from pages read before a stop or failure are still
    // ordered and listed.
    FinishContacts(result, state, exhibitor, status, notes, failedPages, leftover);
    return result;
}

/// <summary>
/// The failures that come from the connection itself. They decide the http retry on the first page
/// and always end the lookup on later pages. The timeout is recognised by the exact message
/// PublicWebsiteFetch throws.
/// </summary>
static bool TransportFailure(Exception ex) {
    return ex is AuthenticationException || ex is IOException || ex is SocketException ||
        ex is InvalidOperationException && ex.Message == "Company website connection timed out.";
}

static bool SiteVariant(string host, string other) { return BareHost(host).Equals(BareHost(other), StringComparison.OrdinalIgnoreCase); }

static string BareHost(string host) { return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host.Substring(4) : host; }

// Two addresses of the same page count as one page: a site that serves the same
// page under its www and non-www spellings must not have its four-page budget
// spent on it twice.
static string PageKey(Uri url) { return BareHost(url.DnsSafeHost).ToLowerInvariant() + url.AbsolutePath.TrimEnd('/') + url.Query; }

// The language section a page sits in, when its address says so: a first folder
// of two letters, optionally followed by a region ("zh-CN", "nl-NL", "pt-BRA").
static string LanguageSection(Uri url) {
    // For example "/zh-CN/about" gives "zh-cn", "/en_us/" gives "en_us", and "/products/" or "/"
    // give "". Any other two-letter first folder also counts as a section.
    string[] parts = url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
    return parts.Length > 0 && Regex.IsMatch(parts[0], "^[a-z]{2}(?:[-_][a-z]{2,4})?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ? parts[0].ToLowerInvariant() : "";
}

// A link worth following must stay on the checked site. After a forced
// cleartext retry, an https link to the host that failed is read over http.
static Uri SameSiteTarget(string value, Uri actual, Uri home, string tlsFailedHost) {
    Uri target = ResolveTarget(value, actual, false, true);
    if (target == null || !SiteVariant(target.DnsSafeHost, home.DnsSafeHost)) return null;
    // Only https links to the host whose TLS failed are rewritten. Setting the port to 80 keeps
    // the address on the default port, which ResolveTarget requires.
    if (tlsFailedHost != null && target.Scheme == "https" && target.DnsSafeHost.Equals(tlsFailedHost, StringComparison.OrdinalIgnoreCase)) {
        UriBuilder plain = new UriBuilder(target);
        plain.Scheme = "http"; plain.Port = 80;
        target = plain.Uri;
    }
    return target;
}

// A meta refresh is a redirect hidden in the body. ReadContactPage records its
// destination separately, so the page itself is not refused as a forwarding page.
static string WithoutRefresh(string html) { return MetaRefresh.Replace(html, " "); }

// 0 contact, 1 imprint, 2 about, -1 neither.
static int ContactLinkRank(ContactLink link, Uri target) {
    // Combines the decoded path, the query and the link text. For example "/en/contact-us.html"
    // with the text "Get in touch" becomes " en contact us html get in touch ", which matches
    // "contact".
    string words = Words(Uri.UnescapeDataString(target.AbsolutePath + " " + target.Query) + " " + link.Text);
    if (ContactPageWords.IsMatch(words)) return 0;
    // News, product and similar pages are not spent as one of the four pages.
    if (NotContactPageWords.IsMatch(words)) return -1;
    // Reached only when no contact word and no excluded word appeared.
    if (ImprintPageWords.IsMatch(words)) return 1;
    if (AboutPageWords.IsMatch(words)) return 2;
    // Links of no recognised kind are never followed, so the four-page budget goes only to likely
    // contact pages.
    return -1;
}

// Inactive markup is not part of the page a user sees, be that a collapsed
// mobile menu, a decoy block or a printable duplicate.
static bool HiddenTag(string tag) {
    // The class list is padded with spaces, so "hidden" and "d-none" match as whole tokens while
    // "hidden-xs" does not. A bare hidden or inert attribute counts, as does hidden="hidden".
    return Regex.IsMatch(tag, "(?:\\s)(?:hidden|inert)(?:\\s|=|/?>)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
        Attr(tag, "aria-hidden").Equals("true", StringComparison.OrdinalIgnoreCase) ||
        Regex.IsMatch(Attr(tag, "style"), "display\\s*:\\s*none|visibility\\s*:\\s*hidden", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
        Regex.IsMatch(" " + Attr(tag, "class") + " ", "\\s(?:hidden|d-none|hide|is-hidden|invisible|display-none)\\s", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
// Elements that end a visible line. Every other element is read through as
// part of its line, so the element wrapping a phone number never cuts its own
// label off.
static bool ContactBlock(string name) {
    // Adds the list, table and landmark containers to the blocks Parse uses, so a footer or a
    // table cell starts its own line and its label cannot pair with a number from the block
    // before.
    return Block(name) || name == "ul" || name == "ol" || name == "dl" || name == "table" ||
        name == "header" || name == "footer" || name == "nav" || name == "address" || name == "aside" ||
        name == "main" || name == "form" || name == "option" || name == "hr" || name == "blockquote";
}
// Sites that mark telephone numbers and addresses with icons rather than words.
// The icon element says what the value is, in its class name, in the image it
// loads or in its alternative text, and is turned into a readable marker.
static string IconMarker(string name, string tag) {
    // Only these inline and block elements can carry an icon. An svg never gets here because
    // StripInactive has removed it.
    if (!Regex.IsMatch(name, "^(?:i|span|em|b|strong|img|li|p|div|dd|dt|a|label|small)$")) return "";
    // Each class token is a candidate, in source order.
    List<string> words = new List<string>(Attr(tag, "class").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
    // For an image, the file name before its first dot is added, so "/img/icon-phone.png" adds
    // "icon-phone", which IconToken reads as a phone icon.
    if (name == "img") {
        string src = Attr(tag, "src");
        int slash = src.LastIndexOfAny(new[] { '/', '\\' });
        if (slash >= 0) src = src.Substring(slash + 1);
        int dot = src.IndexOf('.');
        if (dot > 0) words.Add(src.Substring(0, dot));
        // Short alternative or title texts of up to 24 characters are added with spaces turned
        // into hyphens, so "phone icon" becomes the token "phone-icon".
        foreach (string attr in new[] { "alt", "title" }) {
            string value = Collapse(Attr(tag, attr));
            if (value.Length == 0 || value.Length > 24) continue;
            words.Add(value.Replace(' ', '-'));
            // An alternative text that is nothing but a non-Latin label, such
            // as "电话", says what the icon stands for.
            Match bare = ContactLabels.Match(value);
            // The whole alternative text must be one label with no Latin letters. A Latin word
            // such as "Phone" is read through IconToken instead.
            if (bare.Success && bare.Length == value.Length && !Regex.IsMatch(value, "[A-Za-z]")) {
                // A label of the other kind is not itself a marker; only the e-mail words among
                // those labels give an e-mail marker.
                string bareKind = LabelKind(bare);
                if (bareKind == "phone" || bareKind == "fax") return " (" + bareKind + " icon) ";
                if (bareKind == "wechat") return " (WeChat icon) ";
                if (Regex.IsMatch(value, "邮箱|邮件|电邮")) return " (email icon) ";
            }
        }
    }
    // At most 24 candidates are tested, and the first token that matches decides the marker.
    foreach (string word in words.Take(24)) {
        Match m = IconToken.Match(word);
        if (!m.Success) continue;
        string kind = m.Groups["word"].Value.ToLowerInvariant();
        if (kind == "whatsapp") return " (WhatsApp icon) ";
        if (kind == "wechat" || kind == "weixin" || kind == "wx") return " (WeChat icon) ";
        if (kind == "fax" || kind == "chuanzhen") return " (fax icon) ";
        if (kind == "envelope" || kind == "email" || kind == "mail" || kind == "youxiang") return " (email icon) ";
        // Every remaining kind word (telephone, mobile, call, tel, dianhua and so on) is a phone
        // icon.
        return " (phone icon) ";
    }
    return "";
}

/// <summary>
/// "5; url='/en/'" gives "/en/", "0;URL=index.html" gives "index.html", and a content without url=
/// gives "".
/// </summary>
static string RefreshUrl(string content) {
    Match m = Regex.Match(content ?? "", "url\\s*=\\s*['\"]?\\s*([^'\";\\s][^'\";]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    return m.Success ? m.Groups[1].Value.Trim() : "";
}

// Line and paragraph separators become spaces; invisible joiners, zero-width
// spaces and soft hyphens are dropped.
static string VisibleText(string value) {
    // Done after HTML decoding, so a soft hyphen written as an entity is dropped as well.
    StringBuilder text = new StringBuilder(value.Length);
    foreach (char c in value) {
        if (c == '\r' || c == '\n' || c == '\t' || c == '\u2028' || c == '\u2029') text.Append(' ');
        else if (c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\u2060' || c == '\uFEFF' || c == '\u00AD') continue;
        else text.Append(c);
    }
    return text.ToString();
}

// What was read immediately before a link, kept as its last characters.
static string Tail(StringBuilder line, int length) {
    // Collapsed first, so a run of whitespace counts as one character when the last characters are
    // kept.
    string text = Collapse(line.ToString());
    return text.Length > length ? text.Substring(text.Length - length) : text;
}

// Everything a contact page yields: its visible text split into lines, its
// links with the text around them, its structured data, the first meta
// refresh destination, and whether its addresses are hidden by the host's
// e-mail protection script.
static ContactPage ReadContactPage(string html, Action guard) {
    // Walks the tokens once, keeping three outputs in step: the whole readable text with '\n' at
    // each block boundary, the current line used for link context, and the link currently open.
    // Text inside hidden markup is skipped. The number of '\n' appended always equals lineNumber,
    // so each link's Line indexes the same line ExtractContacts later splits out.
    ContactPage page = new ContactPage();
    // Must run on the raw markup, because StripInactive removes the scripts that hold JSON-LD.
    ReadStructuredData(html, page, guard);
    // Only the presence of these markers is recorded; the hidden addresses themselves are not
    // read.
    page.ProtectedEmail = html.IndexOf("/cdn-cgi/l/email-protection", StringComparison.OrdinalIgnoreCase) >= 0 || html.IndexOf("__cf_email__", StringComparison.OrdinalIgnoreCase) >= 0;
    string text = StripInactive(html, guard);
    StringBuilder readable = new StringBuilder();
    StringBuilder line = new StringBuilder();
    // The stack of open elements, used to know when a hidden element ends.
    List<Element> open = new List<Element>();
    ContactLink current = null;
    // hidden counts the open elements marked hidden. Text, links and icons are read only while it
    // is zero.
    int tokens = 0, hidden = 0, lineNumber = 0;
    foreach (string raw in MarkupTokens(text)) {
        // The guard runs every 128 tokens, so cancellation and the time limit are noticed inside a
        // long page.
        if (++tokens % 128 == 0) guard();
        // At most 50,000 tokens are read, which bounds the work on one page even below 1 MB.
        if (tokens > 50000) throw new InvalidOperationException("Company website document complexity exceeds the bounded lookup limit.");
        if (raw[0] != '<') {
            if (hidden > 0) continue;
            // A trailing space is added to every run, so "<b>Tel</b>:" reads as "Tel :". The label
            // patterns allow one space before the colon for this reason.
            string piece = VisibleText(WebUtility.HtmlDecode(raw));
            readable.Append(piece).Append(' ');
            line.Append(piece).Append(' ');
            // Text is added to the link only while it is open and shorter than 256 characters.
            if (current != null && current.Text.Length < 256) current.Text += piece;
            continue;
        }
        Match tag = Regex.Match(raw, "^<\\s*(/?)\\s*([a-z0-9]+)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Comments, doctype declarations and other tokens that do not start with a tag name are
        // ignored.
        if (!tag.Success) continue;
        string name = tag.Groups[2].Value.ToLowerInvariant();
        bool ending = tag.Groups[1].Value.Length > 0;
        // The first refresh destination is the one kept.
        if (name == "meta" && !ending && page.Refresh.Length == 0 && Attr(raw, "http-equiv").Trim().Equals("refresh", StringComparison.OrdinalIgnoreCase))
            page.Refresh = RefreshUrl(Attr(raw, "content"));
        if (ending) {
            // Closes back to the last open element of the same name, dropping any unclosed
            // elements inside it. An end tag with no matching open element changes nothing in the
            // stack. hidden is recounted from what remains.
            int before = open.FindLastIndex(e => e.Name == name);
            if (before >= 0) {
                open.RemoveRange(before, open.Count - before);
                hidden = open.Count(e => e.Hidden);
            }
            if (name == "a") current = null;
            // An end tag of a block also ends the line, so text after "</p>" never shares a line
            // with the label before it.
            if (ContactBlock(name)) { readable.Append('\n'); line.Length = 0; lineNumber++; }
            continue;
        }
        // head is treated like a hidden element, so its title and meta text never reach the lines.
        bool headTag = name == "head" || HiddenTag(raw);
        if (ContactBlock(name)) { readable.Append('\n'); line.Length = 0; lineNumber++; }
        // A new anchor ends any anchor left unclosed, so its text is not added to the previous
        // link.
        if (name == "a") current = null;
        // Links inside hidden markup are not read.
        if (!headTag && hidden == 0) {
            if (name == "a" && page.Links.Count < MaxContactLinks) {
                string href = Attr(raw, "href");
                // Before keeps the last 80 characters read on the line. Column is the collapsed
                // length of the line so far, so it can be compared directly with a credit offset.
                if (href.Length > 0) { current = new ContactLink { Url = href, Before = Tail(line, 80), Line = lineNumber, Column = Collapse(line.ToString()).Length }; page.Links.Add(current); }
            }
            string icon = IconMarker(name, raw);
            // The marker becomes part of the text, the line and the link text, so "(phone icon)
            // +39 …" is labelled like "Phone: +39 …".
            if (icon.Length > 0) { readable.Append(icon); line.Append(icon); if (current != null && current.Text.Length < 256) current.Text += icon; }
        }
        // Void elements and self-closed tags never get an end tag, so pushing them would leave
        // them open forever.
        if (!Regex.IsMatch(name, "^(?:area|base|br|col|embed|hr|img|input|link|meta|param|source|track|wbr)$") && !raw.EndsWith("/>", StringComparison.Ordinal)) {
            // The stack is capped at 256 open elements; deeper markup ends the page with an error.
            if (open.Count >= 256) throw new InvalidOperationException("Company website DOM depth exceeds the bounded lookup limit.");
            // Only the element's own hiding counts; the hidden counter already makes its children
            // hidden too.
            open.Add(new Element { Name = name, Hidden = headTag });
            if (headTag) hidden++;
        }
    }
    page.Text = readable.ToString();
    guard();
    return page;
}

// Contact pages carry addresses and numbers as JSON-LD, which has to be read
// before the scripts are stripped out of the readable text.
static void ReadStructuredData(string html, ContactPage page, Action guard) {
    // Reads at most 20 JSON-LD scripts and 40 values. An opening tag longer than 8192 characters
    // or a script with no closing tag ends the scan, and the values already read are kept.
    int position = 0, scripts = 0;
    while (scripts < MaxContacts && position < html.Length) {
        int open = html.IndexOf("<script", position, StringComparison.OrdinalIgnoreCase);
        if (open < 0) return;
        int tagEnd = html.IndexOf('>', open);
        if (tagEnd < 0) break;
        if (tagEnd - open > 8192) return;
        int close = html.IndexOf("</script", tagEnd + 1, StringComparison.OrdinalIgnoreCase);
        if (close < 0) return;
        // Skips past "</script", which is eight characters long, so the next search starts after
        // this script.
        position = close + 8;
        // Other scripts are passed over without counting toward the limit of 20.
        if (!Attr(html.Substring(open, tagEnd - open + 1), "type").Trim().Equals("application/ld+json", StringComparison.OrdinalIgnoreCase)) continue;
        scripts++;
        guard();
        // At most 200,000 characters of one script body are searched.
        string scriptBody = html.Substring(tagEnd + 1, Math.Min(close - tagEnd - 1, 200000));
        foreach (Match pair in JsonContact.Matches(scriptBody)) {
            if (page.Structured.Count >= 40) return;
            // Any key other than email ("telephone" in any case) is stored as a phone.
            string kind = pair.Groups[1].Value.ToLowerInvariant() == "email" ? "email" : "phone";
            string evidence = Clip("Structured data on the page: " + Collapse(pair.Value), EvidenceLength);
            // For a string the one match is the string itself; for an array each quoted item is
            // its own value.
            foreach (Match item in JsonString.Matches(pair.Groups[2].Value)) {
                // JSON escapes are decoded first, then HTML entities, since some sites encode
                // both.
                string value = WebUtility.HtmlDecode(JsonUnescape(item.Groups[1].Value)).Trim();
                if (kind == "email" && value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) value = value.Substring(7);
                if (kind == "phone" && value.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) value = value.Substring(4);
                if (value.Length > 0) page.Structured.Add(new StructuredContact { Kind = kind, Value = value, Evidence = evidence });
            }
        }
    }
}

// JSON strings carry escapes, so a telephone written as "\u0033\u0030\u0034"
// has to be decoded before it can be read.
static string JsonUnescape(string value) {
    // Strings without a backslash are returned unchanged.
    if (value.IndexOf('\\') < 0) return value;
    StringBuilder result = new StringBuilder();
    for (int i = 0; i < value.Length; i++) {
        char c = value[i];
        // A backslash at the very end has nothing to escape and is kept as it is.
        if (c != '\\' || i + 1 >= value.Length) { result.Append(c); continue; }
        char escape = value[++i];
        int code;
        if (escape == 'u' && i + 4 < value.Length && int.TryParse(value.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier, IC, out code)) {
            result.Append((char)code);
            i += 4;
            continue;
        }
        // Control escapes become spaces, so a number split by "\n" stays readable. Any other
        // escape, such as \" \\ or \/, yields the escaped character itself.
        result.Append(escape == 'n' || escape == 'r' || escape == 't' || escape == 'b' || escape == 'f' ? ' ' : escape);
    }
    return result.ToString();
}

// The meaning of a matched label, by the named group of ContactLabels it matched.
static string LabelKind(Match m) {
    // Only one alternative of ContactLabels can match at a time, so at most one of these groups
    // succeeds. "other" covers the remaining group.
    foreach (string name in new[] { "fax", "whatsapp", "wechat", "phone", "agency" })
        if (m.Groups[name].Success) return name;
    return "other";
}

// Read a chain of labels ending at the end of a window of text. The chain is
// what assigns meaning to a number that follows it: "Fax | WhatsApp: +86..."
// gives the number to both fax and WhatsApp. A label only joins the chain when
// the gap between them is nothing but connecting punctuation, and the last
// label must end within maxGap characters of the window's end.
static HashSet<string> LabelBefore(string window, int maxGap) {
    // Worked example: the window "Fax | WhatsApp: " with maxGap 60 has the labels "Fax" and
    // "WhatsApp". The last one ends two characters before the window's end, and " | " between them
    // passes ChainGap, so the result is {whatsapp, fax}.
    List<Match> labels = ContactLabels.Matches(window).Cast<Match>().ToList();
    // null rather than an empty set tells callers that nothing labels the value.
    if (labels.Count == 0) return null;
    int i = labels.Count - 1;
    // The last label must end within maxGap characters of the window's end, or the value counts as
    // unlabelled.
    if (window.Length - (labels[i].Index + labels[i].Length) > maxGap) return null;
    HashSet<string> kinds = new HashSet<string>(StringComparer.Ordinal) { LabelKind(labels[i]) };
    while (i > 0) {
        int end = labels[i - 1].Index + labels[i - 1].Length;
        // The chain stops at the first gap that holds anything other than connecting punctuation
        // or a conjunction, and at overlapping matches.
        if (end > labels[i].Index || !ChainGap.IsMatch(window.Substring(end, labels[i].Index - end))) break;
        kinds.Add(LabelKind(labels[--i]));
    }
    return kinds;
}

static HashSet<string> LabelAfter(string after) {
    // "0317 869-50 (Fax)" names the number behind it, so a label in brackets
    // straight after one counts as well as one in front of it.
    Match m = Regex.Match(after, "^\\s?[(\\[]([^)\\]]{1,30})[)\\]]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    if (!m.Success) return null;
    // Every label inside the brackets counts, so "(Tel/Fax)" gives {phone, fax}.
    HashSet<string> kinds = new HashSet<string>(ContactLabels.Matches(m.Groups[1].Value).Cast<Match>().Select(LabelKind), StringComparer.Ordinal);
    return kinds.Count > 0 ? kinds : null;
}

// A value printed right after a designer's or host's credit is not the company's.
static bool AgencyBefore(string scan, int index) {
    // Looks at most 60 characters back from the value. The chain must end within those 60
    // characters and contain an agency label.
    int from = Math.Max(0, index - 60);
    HashSet<string> owner = LabelBefore(scan.Substring(from, index - from), 60);
    return owner != null && owner.Contains("agency");
}

static bool AgencyContext(ContactLink link) {
    // The window is the text before the link plus the link text, about 340 characters at most, so
    // with a gap of 400 the last label chain in it decides. "Website by" before a link makes it an
    // agency link.
    HashSet<string> before = LabelBefore(Fold(Collapse(link.Before + " " + link.Text)), MaxContactLinks);
    return before != null && before.Contains("agency");
}

// Where on each line a designer's or host's credit begins, as a character
// offset into the collapsed line (int.MaxValue where none does). A credit opens
// a scope over the next lines until the company names itself again.
static int[] CreditScope(string[] lines, string identity, string ownDomain) {
    // Example: on the line "© Acme Srl | Web design: Studio X" the credit starts at "Web design",
    // and the text before it ends with "|", so that offset is stored. Each of the next ten lines
    // is then credited from column 0, until a line names the company or its domain.
    int[] credit = new int[lines.Length];
    // How many following lines the current credit scope still covers.
    int unsignedLines = 0;
    for (int k = 0; k < lines.Length; k++) {
        credit[k] = int.MaxValue;
        string text = Fold(Collapse(lines[k]));
        if (text.Length == 0) continue;
        // A company naming itself ends the credit scope.
        bool selfName = identity.Length > 0 && Words(text).Contains(" " + identity + " ") ||
            ownDomain.Length > 0 && text.IndexOf(ownDomain, StringComparison.OrdinalIgnoreCase) >= 0;
        // A line inside the scope that names the company ends the scope and is not itself credited
        // from column 0. Any other line is fully credited and uses up one line of the scope.
        if (unsignedLines > 0) {
            if (selfName) unsignedLines = 0;
            else { credit[k] = 0; unsignedLines--; }
        }
        foreach (Match m in ContactLabels.Matches(text)) {
            if (!m.Groups["agency"].Success) continue;
            // Only agency labels can open a credit, and the text before the label decides whether
            // it stands as a credit.
            string before = text.Substring(0, m.Index).TrimEnd();
            // The phrase must stand at the start of the line, after a separator
            // or after a word naming the site.
            if (!PlainCredit.IsMatch(m.Value) && !SiteWord.IsMatch(before) && before.Length > 3 && !Regex.IsMatch(before, "[|·•©\\-–/:]$")) continue;
            // On a long line only a credit near its end counts.
            if (text.Length > MaxRawContacts && m.Index < text.Length - 100) continue;
            // The credit starts at its label, so values earlier on the same line still count as
            // the company's.
            credit[k] = Math.Min(credit[k], m.Index);
            // A credit renews the scope to a full ten lines even when an earlier scope is still
            // running.
            unsignedLines = CreditLines;
            // The first accepted credit on a line decides its offset.
            break;
        }
    }
    return credit;
}

/// <summary>
/// Treats null as "", so callers never need a null check before collapsing.
/// </summary>
static string Collapse(string value) { return Regex.Replace(value ?? "", "\\s+", " ").Trim(); }

// Full-width ASCII forms become plain ASCII, the ideographic space a space and
// the small commercial at an @, one character for one, so offsets stay valid.
static string Fold(string value) {
    // Full-width characters from U+FF01 to U+FF5E map one for one onto ASCII "!" to "~", so "＠"
    // becomes "@" and full-width digits become ASCII digits. Because lengths never change, offsets
    // found in the folded text can be used on the collapsed text.
    char[] text = value.ToCharArray();
    for (int i = 0; i < text.Length; i++) {
        char c = text[i];
        if (c >= '\uFF01' && c <= '\uFF5E') text[i] = (char)(c - 0xFEE0);
        else if (c == '\u3000') text[i] = ' ';
        else if (c == '\uFE6B') text[i] = '@';
    }
    return new string(text);
}

// The part of a line around a match, at most EvidenceLength characters long.
static string Snippet(string line, int index, int length) {
    // Example: for a 300-character line with a 20-character match at 200, start = 200 − 70 = 130
    // and end = 290. Both ends are cut, so the first and last characters become ellipses and the
    // result stays exactly 160 characters long.
    if (line.Length <= EvidenceLength) return line;
    int start = Math.Max(0, index - Math.Max(0, (EvidenceLength - length) / 2));
    int end = Math.Min(line.Length, start + EvidenceLength);
    // Pulls start back when the window reached the end of the line, so a match near the end still
    // gets a full 160 characters.
    start = Math.Max(0, end - EvidenceLength);
    string value = line.Substring(start, end - start);
    if (start > 0) value = "…" + value.Substring(1);
    if (end < line.Length) value = value.Substring(0, value.Length - 1) + "…";
    return value;
}

/// <summary>
/// The result is at most length characters long, including the ellipsis.
/// </summary>
static string Clip(string value, int length) { return value.Length > length ? value.Substring(0, length - 1) + "…" : value; }

// The text the buyer was shown around a link. The link target is appended
// only when the visible text does not already show the value.
static string LinkEvidence(ContactLink link, string href, string value) {
    // Shows what the buyer would read around the link: the text before it and the link text.
    string before = Collapse(link.Before + " " + link.Text);
    string target = " [" + Clip(Collapse(href), 70) + "]";
    string valueDigits = new string(value.Where(c => c >= '0' && c <= '9').ToArray());
    // For an address, the folded lower-case text must contain it. For a number, the last seven
    // digits must appear among the digits of the text. For example "Call +39 0521 765 432"
    // contains "1765432" from "+390521765432".
    bool seeds = value.Contains("@") ? Fold(before).ToLowerInvariant().Contains(value) :
        valueDigits.Length >= 7 && new string(before.Where(c => c >= '0' && c <= '9').ToArray()).Contains(valueDigits.Substring(valueDigits.Length - 7));
    // A link with no text around it is shown by its target alone.
    if (before.Length == 0) return Clip(target.Trim(), EvidenceLength);
    // When the text does not show the value, the target in brackets is appended and the text is
    // cut from the front so both fit in 160 characters. Otherwise only the text is kept, cut from
    // the front if needed.
    return !seeds ? (before.Length + target.Length <= EvidenceLength ? before : "…" + before.Substring(before.Length - (EvidenceLength - target.Length) + 1)) + target :
        before.Length > EvidenceLength ? "…" + before.Substring(before.Length - EvidenceLength + 1) : before;
}

// Restores the written-out forms of an address: "[at]", "(dot)" and the word
// forms " at " and " dot ".
static string ReadableEmail(string value) {
    value = Regex.Replace(value, "\\s?[\\[\\(\\{<]\\s?(?:at|@)\\s?[\\]\\)\\}>]\\s?|\\s+at\\s+", "@", Rules);
    value = Regex.Replace(value, "\\s?[\\[\\(\\{<]\\s?(?:dot|\\.)\\s?[\\]\\)\\}>]\\s?|\\s+dot\\s+", ".", Rules);
    return value;
}

// Contact details on one checked page: from its links, its structured data and
// its visible text.
static void ExtractContacts(ContactPage page, Uri url, ContactState state, string identity, Action guard) {
    // Reads mailto:, tel: and WhatsApp links, then JSON-LD values, then e-mail addresses, labelled
    // numbers and WeChat IDs in each visible line. Everything found before or after a designer's
    // credit is judged with the offsets from CreditScope.
    string source = url.AbsoluteUri;
    // The same split ReadContactPage counted with lineNumber, so a link's Line indexes this array.
    string[] lines = page.Text.Split('\n');
    int[] credit = CreditScope(lines, identity, state.OwnDomain);
    // A link belongs to a credit when credit words come right before it, or when it starts at or
    // after its line's credit offset, which includes whole lines inside a credit scope.
    Func<ContactLink, bool> creditPage = link => AgencyContext(link) || link.Line < credit.Length && link.Column >= credit[link.Line];
    // Each protected page is listed once.
    if (page.ProtectedEmail && !state.ProtectedPages.Contains(source)) state.ProtectedPages.Add(source);

    // A link in a designer's credit marks the designer's domain.
    foreach (ContactLink link in page.Links)
        if (AgencyContext(link)) {
            // This first pass registers credited designers' domains from their own links. Only
            // absolute http(s) links can name a domain.
            Uri target;
            if (Uri.TryCreate(link.Url.Trim(), UriKind.Absolute, out target) && (target.Scheme == "http" || target.Scheme == "https")) AddAgency(state, target.DnsSafeHost);
        }

    foreach (ContactLink link in page.Links) {
        // Stops as soon as 200 findings have been collected.
        if (state.Full) return;
        string href = link.Url.Trim();
        bool agency = creditPage(link);
        if (href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) {
            string target = href.Substring(7);
            int query = target.IndexOf('?');
            if (query >= 0) target = target.Substring(0, query);
            target = Unescape(target);
            // "mailto:a@x.com,b@x.com" — all addresses, each with its own evidence.
            foreach (string address in target.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                AddEmail(state, address, source, LinkEvidence(link, href, (CleanEmail(address) ?? address).Trim()), agency, AgencyContext(link));
        } else if (href.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) {
            // A credited tel: link is dropped altogether.
            if (!agency) {
                string telNumber = Unescape(href.Substring(4).TrimStart('/'));
                // Labels may end up to 200 characters before the end of the link's text, so a
                // heading such as "Phone" followed by the link counts.
                HashSet<string> labels = LabelBefore(Fold(Collapse(link.Before + " " + link.Text)), MaxRawContacts) ?? new HashSet<string>();
                bool fax = labels.Contains("fax");
                labels.IntersectWith(new[] { "phone", "whatsapp", "wechat" });
                // Fax numbers are never listed. A link labelled only as fax is dropped, and a link
                // with no usable label is a phone. "WhatsApp: <a href=tel:…>" is listed only as
                // WhatsApp, and "Tel / Fax" only as phone.
                if (labels.Count == 0) { if (fax) continue; labels.Add("phone"); }
                // One number may be listed under several kinds, for example as both WhatsApp and
                // phone.
                foreach (string label in labels.OrderBy(KindRank))
                    AddNumber(state, label, telNumber, source, LinkEvidence(link, href, CleanPhone(telNumber) ?? telNumber));
            }
        } else {
            // Any other link counts only if it is a wa.me, WhatsApp send or whatsapp: link
            // carrying a number.
            string whatsapp = WhatsAppLinkNumber(href);
            if (whatsapp != null && !agency) AddNumber(state, "whatsapp", whatsapp, source, LinkEvidence(link, href, whatsapp));
        }
    }
    // Structured data is never read as a designer's credit, and every number there is a phone.
    foreach (StructuredContact sd in page.Structured) {
        if (sd.Kind == "email") AddEmail(state, sd.Value, source, sd.Evidence, false, false);
        else AddNumber(state, "phone", sd.Value, source, sd.Evidence);
    }

    // Body text, line by line.
    string prev = "";
    for (int pIdx = 0; pIdx < lines.Length; pIdx++) {
        // The guard runs every 64 lines.
        if (pIdx % 64 == 63) guard();
        if (state.Full) return;
        string raw = lines[pIdx];
        string line = Collapse(raw);
        int credited = credit[pIdx];
        if (line.Length == 0) continue;
        // Patterns run on the folded line, while snippets are cut from the unfolded line at the
        // same offsets.
        string folded = Fold(line);
        foreach (Regex flow in new[] { EmailText, EmailWords }) {
            foreach (Match m in flow.Matches(folded)) {
                // An EmailWords match always contains a space, so the first word can be taken up
                // to it.
                if (flow == EmailWords && SentenceWords.Contains(m.Value.Substring(0, m.Value.IndexOf(' ')))) continue;
                bool agency = AgencyBefore(folded, m.Index);
                // An address is a designer's when a credit label is right before it or it lies at
                // or after the line's credit offset. Its domain is recorded only in the first
                // case.
                AddEmail(state, ReadableEmail(m.Value), source, Snippet(line, m.Index, m.Length), agency || m.Index >= credited, agency);
            }
        }
        foreach (Match m in NumberCandidate.Matches(folded)) {
            foreach (KeyValuePair<int, int> piece in NumberPieces(folded, m)) {
                // Pieces that start at or after the credit offset are skipped.
                if (piece.Key >= credited) continue;
                AddTextNumber(state, line, folded, prev, piece.Key, piece.Value, source);
            }
        }
        // WeChat IDs follow their label or icon.
        foreach (Match m in ContactLabels.Matches(folded)) {
            if (!m.Groups["wechat"].Success) continue;
            int after = m.Index + m.Length;
            // ReadContactPage writes the marker as "(WeChat icon)", so the text after the matched
            // "WeChat" starts with " icon)" and the ID is looked for after it.
            bool icon = string.CompareOrdinal(folded, after, " icon)", 0, 6) == 0;
            // The start index plus the \G anchor makes the ID begin right where the label or
            // marker ends.
            Match id = (icon ? WeChatIdAfterIcon : WeChatId).Match(folded, icon ? after + 6 : after);
            if (!id.Success) continue;
            string weId = id.Groups["id"].Value;
            string rest = folded.Substring(id.Index + id.Length);
            Match run = ContactLabels.Match(weId);
            // Rejects stop words, and IDs that are themselves a label, such as "email_sales",
            // where "email" matches at the start.
            if (NotWeChatIds.Contains(weId) || run.Success && run.Index == 0) continue;
            // A run of letters followed by more words is prose, unless a new label follows.
            if (Regex.IsMatch(weId, "^[A-Za-z]+$") && Regex.IsMatch(rest, "^\\s[a-z]{2,}", RegexOptions.CultureInvariant)) {
                Match nextRun = ContactLabels.Match(rest.TrimStart());
                if (!(nextRun.Success && nextRun.Index == 0)) continue;
            }
            // IDs are deduplicated without regard to case, and kept only before the credit offset
            // and not right after credit words.
            if (m.Index < credited && !AgencyBefore(folded, m.Index) && state.Keys.Add("wechat:" + weId.ToLowerInvariant()))
                state.Found.Add(new FairContactFinding { Kind = "wechat", Value = weId, SourceUrl = source, Evidence = Snippet(line, m.Index, id.Index + id.Length - m.Index) });
        }
        // Kept so the next line can take a label from a short, label-only line above it.
        prev = folded;
    }
}

/// <summary>
/// Percent-decodes, and returns the value unchanged when it cannot be decoded.
/// </summary>
static string Unescape(string value) {
    try { return Uri.UnescapeDataString(value); }
    catch (UriFormatException) { return value; }
}

// A candidate run holding two numbers, as in "0371 1234567 +86 371 7654321",
// is split where a space is followed by "0" or "+" once seven digits have been
// read on each side. Each piece is returned as (start, length) in the scan.
static IEnumerable<KeyValuePair<int, int>> NumberPieces(string scan, Match m) {
    // Example: "0371 1234567 0371 7654321" is split at the second space. Eleven digits have been
    // read by then, eleven follow, and the next character is "0", so the pieces are "0371 1234567"
    // and "0371 7654321". Splitting resets the digit count, so a run holding three numbers gives
    // three pieces.
    string value = m.Value;
    int start = 0, digits = 0;
    for (int i = 0; i < value.Length; i++) {
        if (char.IsWhiteSpace(value[i]) && i + 1 < value.Length && (value[i + 1] == '0' || value[i + 1] == '+') && digits >= 7 &&
            value.Substring(i + 1).Count(c => c >= '0' && c <= '9') >= 7) {
            // The separating space is left out of both pieces.
            yield return new KeyValuePair<int, int>(m.Index + start, i - start);
            start = i + 1;
            digits = 0;
            continue;
        }
        if (value[i] >= '0' && value[i] <= '9') digits++;
    }
    yield return new KeyValuePair<int, int>(m.Index + start, value.Length - start);
}

// A number in the text is only taken when a label says what it is: before it,
// on a short label-only line above it, or in brackets after it.
static void AddTextNumber(ContactState state, string line, string scan, string previous, int index, int length, string source) {
    // A number counts only when a label names it: within 60 characters before it, on a label-only
    // line above it, or in brackets after it.
    string number = scan.Substring(index, length);
    // Dates and year spans are never numbers.
    if (DateLike.IsMatch(number)) return;
    int from = Math.Max(0, index - 60);
    string before = scan.Substring(from, index - from);
    HashSet<string> labels = LabelBefore(before, 60);
    // The line above counts only when it is at most 40 characters long and nothing but punctuation
    // precedes the number on this line. Its label must then end within three characters of the
    // line's end, as in "Telephone:" over "+39 0521 765 432".
    if (labels == null && previous.Length > 0 && previous.Length <= 40 && !Regex.IsMatch(before, "[\\p{L}\\p{Nd}]"))
        labels = LabelBefore(previous, 3);
    // Up to 40 characters after the number are searched for a label in brackets.
    if (labels == null) labels = LabelAfter(scan.Substring(index + length, Math.Min(40, scan.Length - index - length)));
    // A credit label anywhere in the chain drops the number.
    if (labels == null || labels.Contains("agency")) return;
    // Fax and the "other" kinds add nothing, so "VAT: 01234567890" is never listed.
    foreach (string kind in new[] { "whatsapp", "wechat", "phone" })
        if (labels.Contains(kind)) AddNumber(state, kind, number, source, Snippet(line, index, length));
}

// The number of a wa.me, api.whatsapp.com/send or whatsapp: link.
static string WhatsAppLinkNumber(string href) {
    Uri uri;
    if (!Uri.TryCreate(href, UriKind.Absolute, out uri)) return null;
    string host = uri.Host.ToLowerInvariant();
    bool web = uri.Scheme == "https" || uri.Scheme == "http";
    string number = null;
    if (web && (host == "wa.me" || host == "www.wa.me")) {
        number = Unescape(uri.AbsolutePath.Trim('/').Split('/')[0]);
    } else if (web && (host == "api.whatsapp.com" || host == "web.whatsapp.com" || host == "whatsapp.com" || host == "www.whatsapp.com") &&
        uri.AbsolutePath.TrimEnd('/').Equals("/send", StringComparison.OrdinalIgnoreCase) || uri.Scheme == "whatsapp") {
        Match phone = Regex.Match(uri.Query, "(?:^|[?&])phone=([^&#]*)", Rules);
        if (phone.Success) number = Unescape(phone.Groups[1].Value);
    }
    // The number must look like a phone number: an optional "+", a digit, then 6 to 25 digits,
    // spaces, hyphens, brackets or dots.
    if (number == null || !Regex.IsMatch(number, "^\\+?[0-9][0-9\\s\\-().]{5,24}$")) return null;
    string digits = new string(number.Where(c => c >= '0' && c <= '9').ToArray());
    // A number starting with 0 stays national. Any other number gets a "+", since these links
    // carry the country code without it.
    return digits.StartsWith("0", StringComparison.Ordinal) ? digits : "+" + digits;
}

// The digits of a telephone number, with "+" when it carries a country code,
// or null when it is too short, too long or an obvious filler.
static string CleanPhone(string raw) {
    // Removes a national trunk "(0)" written after a country code, so "+49 (0)30 1111 2222"
    // becomes "+49 30 1111 2222".
    string value = Regex.Replace((raw ?? "").Trim(), "(?<=\\+\\s?\\(?[0-9]{1,4}\\)?[\\s\\-.]?)\\(\\s?0\\s?\\)", "");
    bool international = value.StartsWith("+", StringComparison.Ordinal) || value.StartsWith("(+", StringComparison.Ordinal);
    string digits = new string(value.Where(c => c >= '0' && c <= '9').ToArray());
    // A "00" international prefix becomes "+" when more than nine digits follow and the third
    // digit is not another 0, so "0039…" becomes "+39…".
    if (!international && digits.StartsWith("00", StringComparison.Ordinal) && digits.Length > 9 && digits[2] != '0') {
        international = true;
        digits = digits.Substring(2);
    }
    // 7 to 15 digits are accepted. An international number may not start with 0 once its prefix is
    // removed.
    if (digits.Length < 7 || digits.Length > 15 || international && digits[0] == '0') return null;
    // Rejects filler such as eight identical digits in a row, or 123456789 and 987654321 anywhere
    // in the number.
    if (Regex.IsMatch(digits, "([0-9])\\1{7,}") || digits.Contains("123456789") || digits.Contains("987654321")) return null;
    return international ? "+" + digits : digits;
}

// A national number already found with its country code, or the reverse, is
// not listed twice.
static void AddNumber(ContactState state, string kind, string raw, string source, string evidence) {
    // Every number, from links, structured data or text, passes through here, so cleaning and
    // deduplication work the same for all.
    if (state.Full) return;
    string phone = CleanPhone(raw);
    if (phone == null) return;
    string digits = phone.TrimStart('+');
    // The national form without trunk zeros, for example "0521765432" gives "521765432". It stays
    // null for an international number.
    string national = phone.StartsWith("+", StringComparison.Ordinal) ? null : digits.TrimStart('0');
    // The key ignores "+", so "+390521765432" and "390521765432" count as one number.
    if (!state.Keys.Add(kind + ":" + digits)) return;
    foreach (FairContactFinding found in state.Found.Where(f => f.Kind == kind)) {
        string other = found.Value.TrimStart('+');
        // A national number already listed as international is skipped: "0521765432" after
        // "+390521765432" ends with "521765432". The first form found is the one kept.
        if (national != null && found.Value.StartsWith("+", StringComparison.Ordinal) && national.Length >= 7 && other.EndsWith(national, StringComparison.Ordinal)) return;
        // The reverse case: an international number whose digits end with an already listed
        // national number is not added.
        if (national == null && !found.Value.StartsWith("+", StringComparison.Ordinal) && other.TrimStart('0').Length >= 7 && digits.EndsWith(other.TrimStart('0'), StringComparison.Ordinal)) return;
    }
    state.Found.Add(new FairContactFinding { Kind = kind, Value = phone, SourceUrl = source, Evidence = evidence });
}

static string RegistrableDomain(string host) {
    string[] labels = (host ?? "").ToLowerInvariant().TrimEnd('.').Split('.');
    if (labels.Length < 2) return labels[0];
    int keep = 2;
    string suffix = labels[labels.Length - 2] + "." + labels[labels.Length - 1];
    if (labels.Length >= 3 && (CompoundDomainSuffixes.Contains(suffix) || labels[labels.Length - 1].Length == 2 && GenericSecondLevel.Contains(labels[labels.Length - 2]))) keep = 3;
    return string.Join(".", labels.Skip(labels.Length - keep).ToArray());
}

static void AddAgency(ContactState state, string host) {
    // A credited link to the company's own domain or to a free-mail provider never marks a
    // designer's domain.
    var d = RegistrableDomain(host);
    if (d.Length > 0 && d != state.OwnDomain && !FreeMail.Contains(d)) state.AgencyDomains.Add(d);
}
// Returns the normalised address when it could belong to the company, or null
// for placeholders, vendor/library noise and addresses that are syntactically
// valid but not a real mail name. null also covers an empty string.
static string CleanEmail(string raw) {
    string value = (raw ?? "").Trim().Trim('.', ',', ';', ':', '<', '>', '"', '\'', '(', ')', '[', ']').ToLowerInvariant();
    // 254 characters is the longest allowed address, and no address may contain whitespace.
    if (value.Length == 0 || value.Length > 254 || value.Any(char.IsWhiteSpace)) return null;
    int at = value.IndexOf('@');
    // Exactly one "@", and not at the start.
    if (at <= 0 || at != value.LastIndexOf('@')) return null;
    string local = value.Substring(0, at), domain = value.Substring(at + 1);
    // Only plain dot-atom local parts are accepted.
    if (local.Length > 64 || local.StartsWith(".", StringComparison.Ordinal) || local.EndsWith(".", StringComparison.Ordinal) || local.Contains("..") ||
        !Regex.IsMatch(local, "^[a-z0-9._%+\\-]+$")) return null;
    // At least two labels, ending in 2 to 24 letters or a punycode ending.
    if (!domain.Contains(".") || !Regex.IsMatch(domain, "^(?:[a-z0-9](?:[a-z0-9\\-]{0,61}[a-z0-9])?\\.)+(?:[a-z]{2,24}|xn--[a-z0-9\\-]{1,59})$")) return null;
    // The placeholder test uses the registrable domain, so "mail.example.com" is refused as well
    // as "example.com".
    if (AssetEnding.IsMatch(value) || PlaceholderLocal.IsMatch(local) || NoReply.IsMatch(local) || PlaceholderDomain.IsMatch(RegistrableDomain(domain)) || InfrastructureDomain.IsMatch(domain)) return null;
    return value;
}
/// <summary>
/// "mail.acme.com" counts as own mail for "acme.com", but "notacme.com" does not, because the dot
/// is required.
/// </summary>
static bool OwnDomain(string domain, string own) { return own.Length > 0 && (domain == own || domain.EndsWith("." + own, StringComparison.Ordinal)); }

static void AddEmail(ContactState state, string raw, string source, string evidence, bool agency, bool agencyDomain) {
    // Cleans the address, drops a credited foreign address, and keeps the first occurrence of each
    // address.
    if (state.Full) return;
    string email = CleanEmail(raw);
    if (email == null) return;
    string domain = email.Substring(email.IndexOf('@') + 1);
    bool own = OwnDomain(domain, state.OwnDomain);
    // A credit's addresses are the designer's or the host's, unless they are on
    // the company's own domain.
    if (agency && !own) {
        if (agencyDomain) AddAgency(state, domain);
        return;
    }
    if (!state.Keys.Add("email:" + email)) return;
    state.Found.Add(new FairContactFinding { Kind = "email", Value = email, SourceUrl = source, Evidence = evidence, OwnDomain = own });
}

// E-mail first, then WhatsApp, WeChat and phone.
static int KindRank(string kind) {
    // Kinds with no rank of their own, including phone, share rank 3.
    return kind == "email" ? 0 : kind == "whatsapp" ? 1 : kind == "wechat" ? 2 : 3;
}

// A business mailbox (info@, sales@) ranks before an unknown one, and a
// personal or internal-function mailbox ranks last.
static int MailboxRank(string email) {
    // "sales.it@…" ranks 0 because the business test matches a prefix, "hr@…" ranks 2, and an
    // unknown local part such as "x.y@…" ranks 1. The non-business test is applied first.
    string local = email.Substring(0, email.IndexOf('@'));
    return NonBusinessMailbox.IsMatch(local) ? 2 : BusinessMailbox.IsMatch(local) ? 0 : 1;
}

// Orders and limits what was found and writes the summary the buyer reads.
static void FinishContacts(FairContactResult result, ContactState state, FairExhibitor exhibitor, string status, List<string> notes, int failedPages, bool leftover) {
    // Drops foreign addresses on any designer's domain found during the whole lookup, so a credit
    // read on the third page still removes an address from the first.
    List<FairContactFinding> kept = state.Found.Where(f => f.Kind != "email" || f.OwnDomain ||
        !state.AgencyDomains.Contains(RegistrableDomain(f.Value.Substring(f.Value.IndexOf('@') + 1)))).ToList();
    // Orders by kind, then puts own-domain addresses before foreign ones, then business mailboxes
    // first, then keeps discovery order.
    List<FairContactFinding> ordered = kept.Select((f, i) => new { Finding = f, Index = i })
        .OrderBy(x => KindRank(x.Finding.Kind))
        .ThenBy(x => x.Finding.Kind == "email" && !x.Finding.OwnDomain ? 1 : 0)
        .ThenBy(x => x.Finding.Kind == "email" ? MailboxRank(x.Finding.Value) : 0)
        .ThenBy(x => x.Index)
        .Select(x => x.Finding).ToList();
    // The quotas add up to 20, the listing limit.
    Dictionary<string, int> quota = new Dictionary<string, int> { { "email", 10 }, { "whatsapp", 3 }, { "wechat", 3 }, { "phone", 4 } };
    HashSet<FairContactFinding> chosen = new HashSet<FairContactFinding>();
    // The first pass takes up to each kind's quota in order.
    foreach (FairContactFinding finding in ordered)
        if (quota[finding.Kind]-- > 0) chosen.Add(finding);
    // The second pass fills free places in order. For example, 15 addresses and 2 phones give 10 +
    // 2 in the first pass, and the second pass adds the other 5 addresses, listing 17.
    foreach (FairContactFinding finding in ordered) {
        if (chosen.Count >= MaxContacts) break;
        chosen.Add(finding);
    }
    // The chosen findings keep their place in the ordered list.
    result.Contacts = ordered.Where(chosen.Contains).ToList();

    List<string> summary = new List<string>();
    int checkedPages = result.CheckedUrls.Count;
    // The summary names the host of the first page read, which is the http host after an http
    // retry.
    string host = checkedPages > 0 ? new Uri(result.CheckedUrls[0]).DnsSafeHost : "";
    if (status != null) summary.Add(status);
    if (result.Contacts.Count > 0) {
        List<string> parts = new List<string>();
        string[][] kinds = {
            new[] { "email", "email address", "email addresses" },
            new[] { "phone", "phone number", "phone numbers" },
            new[] { "whatsapp", "WhatsApp number", "WhatsApp numbers" },
            new[] { "wechat", "WeChat ID", "WeChat IDs" } };
        foreach (string[] kind in kinds) {
            int count = result.Contacts.Count(c => c.Kind == kind[0]);
            if (count > 0) parts.Add(count.ToString(IC) + " " + (count == 1 ? kind[1] : kind[2]));
        }
        summary.Add("Found " + JoinWords(parts) + " published on " + checkedPages.ToString(IC) + " checked page" + (checkedPages == 1 ? "" : "s") + " of " + host + ". Review them before saving.");
        // Reports how many ordered findings were left out by the limit.
        if (ordered.Count > result.Contacts.Count)
            summary.Add((ordered.Count - result.Contacts.Count).ToString(IC) + " further contacts were not listed (limit " + MaxContacts.ToString(IC) + ").");
    } else if (checkedPages > 0) {
        summary.Add("No email address, phone, WhatsApp or WeChat contact was found in the text and links of " + checkedPages.ToString(IC) + " checked page" + (checkedPages == 1 ? "" : "s") + " of " + host + ". Contacts shown only in images, QR codes or scripts cannot be read.");
    }
    if (checkedPages > 0) {
        if (result.IdentityVerified) summary.Add("The website visibly names the exhibitor.");
        else summary.Add("Identity not confirmed: the checked pages do not visibly name " + exhibitor.Name + (result.Contacts.Count > 0 ? ", so these contacts may belong to another company. Check them before use." : "."));
        // A single page read over http is enough to add the warning.
        if (result.CheckedUrls.Any(u => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
            summary.Add("This website has no working HTTPS, so it was read over an unencrypted connection; confirm the contacts before relying on them.");
    }
    // Only the first protected page is named.
    if (state.ProtectedPages.Count > 0)
        summary.Add("Some email addresses on " + state.ProtectedPages[0] + " are hidden from automated readers; open that page in a browser to see them.");
    if (failedPages > 0)
        summary.Add(failedPages.ToString(IC) + " contact page" + (failedPages == 1 ? " was" : "s were") + " unavailable or refused.");
    // Leftover links are not reported after a stop, because the status already says the lookup is
    // partial.
    if (leftover && status == null) summary.Add("More contact pages were left unread (four-page limit).");
    // A note repeated on several pages is written once.
    summary.AddRange(notes.Distinct());
    result.Summary = string.Join(" ", summary.ToArray());
}

static string JoinWords(List<string> items) {
    // ["a", "b", "c"] gives "a, b and c", one item gives itself, and none gives "".
    if (items.Count <= 1) return items.Count == 0 ? "" : items[0];
    return string.Join(", ", items.Take(items.Count - 1).ToArray()) + " and " + items[items.Count - 1];
}

// The company websites' stand-in (the ServiceStandIns setting): each checked address is requested over plain
// HTTP from <base>/<host><path>, the one loopback address this lookup accepts; https, or http on this computer.
static string endpointBase;
/// <summary>
/// When set, every request goes to this base over plain HTTP, with the target host as the first
/// path segment.
/// </summary>
internal static string EndpointBase {
    get { return endpointBase; }
    // null turns the base off. Any other value must parse as absolute, pass
    // CatalogueDownload.Allowed and carry no query or fragment, or the setter throws and keeps the
    // old value.
    set {
        Uri parsed;
        if (value != null && (!Uri.TryCreate(value, UriKind.Absolute, out parsed) || !CatalogueDownload.Allowed(parsed) || parsed.Query.Length > 0 || parsed.Fragment.Length > 0))
            throw new ArgumentException("The website endpoint must be https, or http on this computer (127.0.0.1 / localhost).");
        // Trailing slashes are removed so the request path never has a double slash.
        endpointBase = value == null ? null : value.TrimEnd('/');
    }
}

public static FairEnrichmentResult Find(FairExhibitor exhibitor, Func<bool> cancelled) {
    // No www variants here: a redirect to the other spelling of the host is refused.
    PublicWebsiteFetch http = new PublicWebsiteFetch(cancelled);
    return FindCore(exhibitor, http.Fetch, cancelled, () => http.LastUrl);
}

public static FairEnrichmentResult Find(FairExhibitor exhibitor, Func<string, string> fetch, Func<bool> cancelled) {
    if (fetch == null) throw new ArgumentNullException("fetch");
    return FindCore(exhibitor, fetch, cancelled, null);
}

/// <summary>
/// A null callback means the lookup is never cancelled.
/// </summary>
static bool Cancelled(Func<bool> cancelled) { return cancelled != null && cancelled(); }

/// <summary>
/// Cancellation throws OperationCanceledException. The time limit throws an
/// InvalidOperationException whose message contains "time limit", which is how both lookups tell it
/// from other failures.
/// </summary>
static void Stop(Func<bool> cancelled, Stopwatch elapsed) {
    if (Cancelled(cancelled)) throw new OperationCanceledException();
    if (elapsed.ElapsedMilliseconds >= MaxElapsedMs) throw new InvalidOperationException("The bounded website lookup reached its time limit.");
}

// Product and supplier-role evidence from up to four pages of the company's own site.
static FairEnrichmentResult FindCore(FairExhibitor exhibitor, Func<string, string> fetch, Func<bool> cancelled, Func<string> finalUrl) {
    // A missing exhibitor throws rather than returning a summary.
    if (exhibitor == null) throw new ArgumentNullException("exhibitor");
    FairEnrichmentResult result = new FairEnrichmentResult();
    // Skipped when any recorded category or product already yields a category, or a product has a
    // part reference.
    bool classified = FairProducts.CategoryIds(exhibitor.Categories).Count > 0 || exhibitor.Products != null && exhibitor.Products.Any(p =>
        p != null && (!string.IsNullOrWhiteSpace(p.PartReference) || FairProducts.CategoryIds(p.CategoryId).Count > 0 || FairProducts.CategoryIds(p.Product).Count > 0));
    if (classified) {
        result.Skipped = true;
        result.Summary = "A classified product family or exact part reference is already recorded; website enrichment was skipped.";
        return result;
    }
    if (Cancelled(cancelled)) {
        result.Summary = "Website enrichment cancelled before any page was checked.";
        return result;
    }
    Uri home = ResolveTarget(exhibitor.Website, null, false, false);
    if (home == null) {
        result.Skipped = true;
        result.Summary = "No supported public company website was published for this exhibitor.";
        return result;
    }
    // Only the https spelling is tried; unlike the contact lookup there is no fallback to http.
    if (home.Scheme == "http") home = new UriBuilder(home) { Scheme = "https", Port = 443 }.Uri;
    Stopwatch elapsed = Stopwatch.StartNew();
    Action guard = () => Stop(cancelled, elapsed);
    // A first-in, first-out queue of at most 12 addresses, starting with the home page.
    List<Uri> queue = new List<Uri> { home };
    // Visited pages are compared by their full address, so www and bare spellings would count as
    // different pages.
    HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // The same UTC time stamp, in ISO 8601 form to the second, marks every piece of evidence from
    // this lookup.
    string stamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", IC);
    // Replaced by the name the identity check accepted, either the company's own words or the
    // domain's brand.
    string verifiedCompany = exhibitor.Name;
    try {
        // visited also counts pages that failed, so at most four addresses are ever fetched.
        while (queue.Count > 0 && visited.Count < MaxPages) {
            Stop(cancelled, elapsed);
            Uri url = queue[0];
            queue.RemoveAt(0);
            // A duplicate in the queue is dropped without spending a page.
            if (!visited.Add(url.AbsoluteUri)) continue;
            result.CheckedUrls.Add(url.AbsoluteUri);
            string html = fetch(url.AbsoluteUri);
            Stop(cancelled, elapsed);
            if (html == null || html.Length > MaxPageBytes || Encoding.UTF8.GetByteCount(html) > MaxPageBytes)
                throw new InvalidOperationException("Company website page exceeds the 1 MB limit.");
            // The final address must be on exactly the home host; a redirect to the www spelling
            // fails here.
            Uri actual = finalUrl == null ? url : ResolveTarget(finalUrl(), home, true, false);
            if (actual == null) throw new InvalidOperationException("The company website redirected outside its published host.");
            // The address recorded as checked is replaced by the final address.
            result.CheckedUrls[result.CheckedUrls.Count - 1] = actual.AbsoluteUri;
            // Parses the raw markup, so a meta refresh marks the page Restricted and ends the
            // lookup.
            Page page = Parse(html, guard);
            if (page.Restricted) throw new InvalidOperationException("The company website returned an access challenge, login or forwarding page.");
            if (!result.IdentityVerified) {
                string identityName;
                // Decided on the first page read, the home page: a mismatch there ends the lookup
                // with no evidence, and later pages are never checked again.
                if (!MatchesIdentity(exhibitor.Name, page.Title, page.Text, home, out identityName)) {
                    result.Summary = "The website's visible company identity did not match the exhibitor. No evidence was proposed.";
                    return result;
                }
                verifiedCompany = identityName;
                result.IdentityVerified = true;
            }
            // Each page's findings are built apart from the result and filtered through
            // FairProducts before being merged.
            FairEnrichmentResult found = new FairEnrichmentResult();
            Extract(page, actual, stamp, exhibitor.Name, verifiedCompany, found);
            FairExhibitor proposal = new FairExhibitor { Name = exhibitor.Name, Website = exhibitor.Website, Products = found.Products, SupplierRoles = found.SupplierRoles };
            foreach (FairProductEvidence product in FairProducts.ValidProducts(proposal))
                if (!result.Products.Any(p => p.CategoryId == product.CategoryId)) result.Products.Add(product);
            foreach (FairSupplierRoleEvidence role in FairProducts.ValidRoles(proposal))
                if (!result.SupplierRoles.Any(r => r.Role == role.Role)) result.SupplierRoles.Add(role);
            // Product links first, then catalogue, then company pages. OrderBy keeps document
            // order within one priority.
            foreach (Link link in page.Links.OrderBy(LinkPriority)) {
                if (LinkPriority(link) >= 10) continue;
                Uri next = ResolveTarget(link.Url, actual, false, false);
                // Only links on exactly the home host are queued, and the queue never grows beyond
                // 12.
                if (next != null && next.DnsSafeHost.Equals(home.DnsSafeHost, StringComparison.OrdinalIgnoreCase) && !visited.Contains(next.AbsoluteUri) &&
                    !queue.Any(u => u.AbsoluteUri.Equals(next.AbsoluteUri, StringComparison.OrdinalIgnoreCase)) && queue.Count < 12)
                    queue.Add(next);
            }
        }
        result.Summary = result.Products.Count == 0 && result.SupplierRoles.Count == 0 ?
            "Company identity matched, but no supported explicit product or supplier-role evidence was found in the checked pages." :
            "Checked " + result.CheckedUrls.Count.ToString(IC) + " company website page(s). Review the proposed evidence before applying it; it does not establish products displayed at the fair.";
        // Pages still in the queue after four reads mark the coverage as partial.
        if (queue.Count > 0) result.Summary += " The four-page limit makes this partial website coverage.";
    } catch (OperationCanceledException) {
        result.Summary = "Website enrichment cancelled. Only evidence from pages checked before cancellation is retained for review.";
    } catch (Exception ex) {
        // The message depends on whether the identity had been confirmed, that is, whether
        // evidence from earlier pages was kept.
        result.Summary = Cancelled(cancelled) ? "Website enrichment cancelled. Only evidence from pages checked before cancellation is retained for review." :
            result.IdentityVerified ? "Company website lookup is partial: a later page was unavailable, restricted or exceeded the lookup limits. Previously checked proposals are retained for review." :
            "Company website unavailable, restricted or outside the lookup limits. No evidence was proposed.";
        // The reason for the failure is appended unless the lookup was cancelled.
        if (!Cancelled(cancelled)) result.Summary = result.Summary + " " + FailureSummary(ex);
    }
    return result;
}

static string FailureSummary(Exception ex) {
    // Exceptions thrown by this class carry messages written for the buyer, so those starting with
    // a known prefix are shown as they are. Any other message is replaced with a general sentence.
    if (ex is AuthenticationException) return "HTTPS certificate or TLS verification failed.";
    if (ex is IOException) return "The website connection ended before a complete page was received.";
    if (ex is SocketException) return "The public website endpoint could not be reached.";
    if (ex is InvalidOperationException) {
        foreach (string start in new[] { "Company website", "The company website", "Cross-host", "Website HTTP", "Unsupported website", "Ambiguous website", "Malformed website", "Incomplete website" })
            if (ex.Message.StartsWith(start, StringComparison.Ordinal)) return ex.Message;
    }
    return "The checked website response could not be used as verified evidence.";
}

// A public http(s) page address on the default port, without user info, never
// an IP literal or local name, never a login, account or credential page. With
// an origin, the target must stay on the origin's host (or its www spelling
// when wwwVariant is set) and must not leave https for http.
internal static Uri ResolveTarget(string value, Uri origin, bool redirect, bool wwwVariant = false) {
    // Addresses longer than 2048 characters are refused before parsing.
    if (string.IsNullOrWhiteSpace(value) || value.Length > 2048) return null;
    Uri target;
    // Without an origin the value must be absolute; with one, a relative value is resolved against
    // it.
    if (!(origin == null ? Uri.TryCreate(value.Trim(), UriKind.Absolute, out target) : Uri.TryCreate(origin, value.Trim(), out target))) return null;
    // Only http and https on their default ports, with no user info and a query of at most 256
    // characters.
    if (target.Scheme != "https" && target.Scheme != "http" || target.UserInfo.Length > 0 || !target.IsDefaultPort || target.Query.Length > 256) return null;
    string host = target.DnsSafeHost;
    IPAddress literal;
    // The host must have a dot and no trailing dot, must not be an IPv4 or IPv6 literal, and must
    // not be localhost or end in ".local" or ".internal".
    if (host.Length == 0 || !host.Contains(".") || host.EndsWith(".", StringComparison.Ordinal) || IPAddress.TryParse(host.Trim('[', ']'), out literal) ||
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase)) return null;
    if (origin != null) {
        // With an origin the host must match it, or be its www or bare spelling when wwwVariant is
        // set.
        bool sameHost = host.Equals(origin.DnsSafeHost, StringComparison.OrdinalIgnoreCase) || wwwVariant && SiteVariant(host, origin.DnsSafeHost);
        // From an https origin only https targets are accepted, so a link or redirect never drops
        // to http.
        if (!sameHost || origin.Scheme == "https" && target.Scheme != "https") return null;
    }
    string path = Uri.UnescapeDataString(target.AbsolutePath).ToLowerInvariant();
    // Matches whole path segments on the decoded lower-case path: "/en/account/" is refused, while
    // "/accounting" is not.
    if (Regex.IsMatch(path, "(?:^|/)(?:login|log-in|signin|sign-in|signup|sign-up|register|account|checkout|cart|admin|wp-admin|oauth|auth)(?:/|\\.|$)", Rules)) return null;
    // Query parameters that carry credentials refuse the address.
    if (Regex.IsMatch(target.Query, "(?:[?&])(?:password|passwd|token|api_key|apikey|access_token|session|key)=", Rules)) return null;
    // Download extensions are refused for links but allowed for redirect targets, which are then
    // refused later by the content-type check instead.
    if (!redirect && Regex.IsMatch(path, "\\.(?:pdf|zip|gz|exe|msi|docx?|xlsx?|csv|png|jpe?g|gif|svg|mp4|mp3)(?:$)", Rules)) return null;
    // The fragment is removed, so "page#a" and "page#b" are one page.
    return new UriBuilder(target) { Fragment = "" }.Uri;
}

// Normalised words, padded with a space on each side so whole words can be
// searched for with Contains.
static string Words(string value) {
    // Every run of characters other than letters and digits becomes one space, and the result is
    // padded, so whole words and phrases can be found with Contains(" word ").
    string normalized = FairProducts.Normalize(CollapseInitialisms(value ?? ""));
    return " " + Regex.Replace(normalized, "[^\\p{L}\\p{Nd}]+", " ").Trim() + " ";
}

// "A.B.C." becomes "ABC".
static string CollapseInitialisms(string value) {
    // "S.p.A." becomes "SpA" and "A. B. C." becomes "ABC", so initials compare as one word.
    return Regex.Replace(value, "(?<![\\p{L}\\p{Nd}])(?:[\\p{L}]\\.\\s*)+[\\p{L}]\\.?(?![\\p{L}\\p{Nd}])", m => Regex.Replace(m.Value, "[^\\p{L}]", ""), Rules);
}

// The company name without its legal-form words, or "" when nothing of three
// letters or more is left.
static string CompanyWords(string company) {
    // Each word found in LegalWords is dropped. When no remaining word has three or more letters
    // the result is "", and such a name can never be confirmed on a page.
    string[] words = Words(company).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(w => !LegalWords.Contains(w)).ToArray();
    return words.Length > 0 && words.Any(w => w.Length >= 3) ? string.Join(" ", words) : "";
}

// The part of the company name before any " - " or " | " and before its legal form.
static string PrimaryName(string company) {
    // Splits at the first spaced dash, en dash, em dash or bar, then keeps words up to the first
    // legal word, so "Acme Italia Srl - Pumps" gives the words of "Acme Italia".
    string first = Regex.Split(CollapseInitialisms(company ?? ""), "\\s+(?:-|–|—|\\|)\\s+")[0];
    return string.Join(" ", Words(first).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).TakeWhile(w => !LegalWords.Contains(w)).ToArray());
}

/// <summary>
/// At least one word of three or more letters that is neither a generic trade word nor a legal
/// form.
/// </summary>
static bool Distinctive(string words) {
    return words.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(w => w.Length >= 3 && !GenericIdentityWords.Contains(w) && !LegalWords.Contains(w));
}

// The name part of the website's domain.
static string DomainBrand(Uri website) {
    string[] labels = website.DnsSafeHost.ToLowerInvariant().Split('.');
    if (labels.Length < 2) return "";
    int index = labels.Length - 2;
    if (labels.Length >= 3 && CompoundDomainSuffixes.Contains(labels[labels.Length - 2] + "." + labels[labels.Length - 1])) index--;
    return Words(labels[index]).Trim();
}

// Whether the page visibly names the exhibitor, either by its full name or,
// when the domain carries the company's distinctive name, by that name in the
// page title.
static bool MatchesIdentity(string company, string title, string text, Uri website, out string identityName) {
    // The first test is the company's name words anywhere in the title or text. identityName holds
    // them even when the test fails.
    identityName = CompanyWords(company);
    if (identityName.Length == 0) return false;
    string wanted = " " + identityName + " ";
    if (Words(title).Contains(wanted) || Words(text).Contains(wanted)) return true;
    string primary = PrimaryName(company);
    string brand = DomainBrand(website);
    // The domain test needs a distinctive primary name, because a generic name would match many
    // unrelated sites.
    if (primary.Length == 0 || brand.Length == 0 || !Distinctive(primary)) return false;
    // "acme pumps" matches the brand "acme pumps" or "acmepumps".
    bool same = primary == brand || primary.Replace(" ", "") == brand;
    string[] parts = primary.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    // The primary name may also be the brand followed only by regional words. "Acme Italia Srl" at
    // acme.it gives "acme italia", which qualifies with the brand "acme".
    bool qualified = !brand.Contains(" ") && parts.Length > 1 && parts[0] == brand && Distinctive(brand) && parts.Skip(1).All(RegionalQualifiers.Contains);
    // The brand must also be distinctive and appear as whole words in the title.
    if (!same && !qualified || !Distinctive(brand) || !Words(title).Contains(" " + brand + " ")) return false;
    // The accepted identity becomes the brand, which Statement later uses to recognise the
    // company's own sentences.
    identityName = brand;
    return true;
}

static string Attr(string tag, string name) {
    // The name must start the tag or follow whitespace, so asking for "href" never matches
    // "data-href". The value may be double-quoted, single-quoted or bare, and a missing attribute
    // gives "".
    Match m = Regex.Match(tag, "(?:^|\\s)" + Regex.Escape(name) + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", Rules);
    if (!m.Success) return "";
    return WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
}

static bool Block(string name) {
    // The elements that start a new line in Parse. ContactBlock adds more for contact pages.
    return name == "p" || name == "div" || name == "li" || name == "br" || name == "section" || name == "article" || name == "td" || name == "tr" || Regex.IsMatch(name, "^h[1-6]$");
}

// Tags and text runs, in document order.
static IEnumerable<string> MarkupTokens(string html) {
    // Yields each tag up to its ">" (at most 8192 characters) and each text run up to the next
    // "<". Tokens are produced lazily, so a "<" with no ">" throws only when the walk reaches it.
    int position = 0;
    while (position < html.Length) {
        int end;
        if (html[position] == '<') {
            end = html.IndexOf('>', position + 1);
            if (end < 0 || end - position > 8192) throw new FormatException("Company website markup is incomplete or exceeds the tag-size limit.");
            end++;
        } else {
            end = html.IndexOf('<', position);
            if (end < 0) end = html.Length;
        }
        yield return html.Substring(position, end - position);
        position = end;
    }
}

// Comments, scripts, styles, templates and SVG drawings are removed.
static string StripInactive(string html, Action guard) {
    // Copies the markup while removing comments and the bodies of script, style, noscript,
    // template and svg elements. Each removed part leaves one space, so the words around it stay
    // apart.
    StringBuilder result = new StringBuilder();
    int position = 0, steps = 0;
    while (position < html.Length) {
        // The guard runs every 64 tags.
        if (++steps % 64 == 0) guard();
        int open = html.IndexOf('<', position);
        if (open < 0) { result.Append(html, position, html.Length - position); break; }
        result.Append(html, position, open - position);
        // Both parts are needed: the comparison covers at most the remaining characters, and the
        // length test rules out a short "<!-" at the very end. An unterminated comment drops the
        // rest of the page.
        if (string.CompareOrdinal(html, open, "<!--", 0, Math.Min(4, html.Length - open)) == 0 && html.Length - open >= 4) {
            int commentEnd = html.IndexOf("-->", open + 4, StringComparison.Ordinal);
            if (commentEnd < 0) break;
            position = commentEnd + 3;
            result.Append(' ');
            continue;
        }
        int tagEnd = html.IndexOf('>', open + 1);
        if (tagEnd < 0 || tagEnd - open > 8192) throw new FormatException("Company website markup is incomplete or exceeds the tag-size limit.");
        string tag = html.Substring(open, tagEnd - open + 1);
        // \b keeps "<scripts>" or "<styled>" from counting as raw-text elements.
        Match rawText = Regex.Match(tag, "^<\\s*(script|style|noscript|template|svg)\\b", Rules);
        if (!rawText.Success) {
            result.Append(tag);
            position = tagEnd + 1;
            continue;
        }
        string name = rawText.Groups[1].Value;
        int search = tagEnd + 1;
        while (true) {
            // Looks for the closing tag of the same name without regard to case. With no closing
            // tag the rest of the page is dropped.
            search = html.IndexOf("</" + name, search, StringComparison.OrdinalIgnoreCase);
            if (search < 0) { position = html.Length; break; }
            int after = search + name.Length + 2;
            // "</script" counts only when followed by ">", whitespace or the end, so "</scripts>"
            // inside a script does not end it.
            if (after >= html.Length || html[after] == '>' || char.IsWhiteSpace(html[after])) {
                int close = html.IndexOf('>', after);
                if (close < 0 || close - search > 8192) throw new FormatException("Company website raw-text closing markup is incomplete.");
                position = close + 1;
                break;
            }
            search = after;
        }
        result.Append(' ');
    }
    return result.ToString();
}

// The page title, its visible text outside navigation and footer, its links,
// and whether it is an access challenge, login or forwarding page.
static Page Parse(string html, Action guard) {
    // Reads the title, the body text outside navigation and footer, and up to 200 visible links,
    // and decides whether the page is a challenge, login or forwarding page.
    guard();
    Page page = new Page();
    string text = StripInactive(html, guard);
    StringBuilder title = new StringBuilder();
    StringBuilder body = new StringBuilder();
    List<Element> open = new List<Element>();
    Link current = null;
    int tokens = 0;
    foreach (string token in MarkupTokens(text)) {
        if (++tokens % 128 == 0) guard();
        if (tokens > 50000) throw new InvalidOperationException("Company website document complexity exceeds the bounded lookup limit.");
        if (token[0] != '<') {
            // The title lives in head, so a hidden head does not hide it, but any other hidden
            // element does.
            if (open.Any(e => e.Name == "title") && !open.Any(e => e.Hidden && e.Name != "head")) title.Append(WebUtility.HtmlDecode(token));
            // Link text is collected even inside nav and footer; only the body text leaves them
            // out.
            if (!open.Any(e => e.Hidden)) {
                string value = WebUtility.HtmlDecode(token);
                if (!open.Any(e => e.NoEvidence)) { body.Append(value); body.Append(' '); }
                if (current != null && current.Text.Length < 256) current.Text += value;
            }
            continue;
        }
        Match tag = Regex.Match(token, "^<\\s*(/?)\\s*([a-z0-9]+)\\b", Rules);
        if (!tag.Success) continue;
        string name = tag.Groups[2].Value.ToLowerInvariant();
        bool ending = tag.Groups[1].Value.Length > 0;
        // Any refresh makes the page Restricted; ContactsCore removes refresh tags before calling
        // this.
        if (name == "meta" && !ending && Attr(token, "http-equiv").Equals("refresh", StringComparison.OrdinalIgnoreCase)) page.Restricted = true;
        if (ending) {
            int index = open.FindLastIndex(e => e.Name == name);
            if (index >= 0) open.RemoveRange(index, open.Count - index);
            if (name == "a") current = null;
            if (Block(name)) body.Append('\n');
            continue;
        }
        // Unlike ReadContactPage, form contents are hidden here, and class names are not checked.
        bool hidden = name == "head" || name == "form" || Regex.IsMatch(token, "(?:\\s)(?:hidden|inert)(?:\\s|=|/?>)", Rules) ||
            Attr(token, "aria-hidden").Equals("true", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(Attr(token, "style"), "display\\s*:\\s*none|visibility\\s*:\\s*hidden", Rules);
        if (Block(name)) body.Append('\n');
        bool insideHidden = open.Any(e => e.Hidden);
        // Links inside hidden elements are ignored, and at most 200 are kept.
        if (name == "a" && !hidden && !insideHidden && page.Links.Count < 200) {
            string href = Attr(token, "href");
            if (href.Length > 0) { current = new Link { Url = href }; page.Links.Add(current); }
        }
        // Void and self-closed elements are not pushed, since no end tag will pop them.
        if (!Regex.IsMatch(name, "^(?:area|base|br|col|embed|hr|img|input|link|meta|param|source|track|wbr)$") && !token.EndsWith("/>", StringComparison.Ordinal)) {
            if (open.Count >= 256) throw new InvalidOperationException("Company website DOM depth exceeds the bounded lookup limit.");
            open.Add(new Element { Name = name, Hidden = hidden, NoEvidence = name == "nav" || name == "footer" });
        }
    }
    page.Title = title.ToString();
    page.Text = body.ToString();
    // Only the title and the first 20,000 characters of the text are searched for challenge
    // wording.
    string start = (page.Title + " " + page.Text.Substring(0, Math.Min(page.Text.Length, 20000))).ToLowerInvariant();
    // A title that is only "login" or "sign in", or a known challenge title, marks the page
    // Restricted as well.
    page.Restricted |= start.Contains("verify you are human") || start.Contains("complete the captcha") || start.Contains("solve the captcha") || start.Contains("cf-chl-") ||
        Regex.IsMatch(page.Title, "just a moment|access denied|attention required|^\\s*(?:login|sign in)\\s*$", Rules);
    guard();
    return page;
}

// 0 product pages, 1 catalogues, 2 company pages, 10 not worth following.
static int LinkPriority(Link link) {
    // Uses the link's address and text together. \b works because Words separates every word with
    // a space.
    string words = Words(link.Url + " " + link.Text);
    if (Regex.IsMatch(words, "\\b(products?|produits?|produkte|prodotti|productos)\\b", Rules)) return 0;
    if (Regex.IsMatch(words, "\\b(catalog(?:ue|o)?s?|katalog|range|gamme)\\b", Rules)) return 1;
    if (Regex.IsMatch(words, "\\b(about|company|entreprise|societe|unternehmen|azienda|nosotros)\\b", Rules)) return 2;
    return 10;
}

/// <summary>
/// Any negation anywhere drops the whole segment, so "we no longer produce pumps" gives no
/// evidence.
/// </summary>
static bool Negative(string text) {
    return Regex.IsMatch(Words(text), "\\b(not|never|no longer|neither|nicht|kein|keine|aucun|aucune|pas)\\b", Rules);
}

// The part of a sentence that names what is offered: repair and service
// sentences name nothing, and what follows "for" or "used in" is an application.
static string OfferedProductText(string text) {
    // "pumps for tractors" gives "pumps ", and any sentence about repair or service gives "", so
    // it names no category.
    string normalized = FairProducts.Normalize(text);
    if (Regex.IsMatch(normalized, "\\b(repair|repairs|repairing|maintenance|servicing|overhaul|service|services|reparation|reparations|entretien)\\b", Rules)) return "";
    Match application = Regex.Match(normalized, "\\b(?:for|pour|fur|per|para|used in|used on|suitable for|compatible with|applications? in|applications? on)\\b", Rules);
    return application.Success ? normalized.Substring(0, application.Index) : normalized;
}

// A sentence that starts with the company's name is rewritten in the first
// person, so "Example Ltd manufactures ..." reads as "we manufacture ...".
static string Statement(string company, string segment) {
    // In normalised words, "acme srl manufactures hydraulic pumps" with the company words "acme"
    // becomes "we manufacture hydraulic pumps". A sentence that does not begin with the name is
    // returned unchanged.
    string statement = Words(segment).Trim();
    string name = CompanyWords(company);
    if (name.Length == 0 || !statement.StartsWith(name + " ", StringComparison.Ordinal)) return statement;
    string rest = statement.Substring(name.Length).Trim();
    // Skips legal-form words after the name, so "acme s r l is …" reaches "is".
    while (rest.Length > 0) {
        int space = rest.IndexOf(' ');
        string word = space < 0 ? rest : rest.Substring(0, space);
        if (!LegalWords.Contains(word)) break;
        rest = space < 0 ? "" : rest.Substring(space + 1);
    }
    if (rest.StartsWith("is ", StringComparison.Ordinal)) return "we are " + rest.Substring(3);
    if (rest.StartsWith("est ", StringComparison.Ordinal)) return "nous sommes " + rest.Substring(4);
    foreach (string verb in new[] { "manufactures", "produces", "offers", "supplies", "sells" })
        if (rest.StartsWith(verb + " ", StringComparison.Ordinal))
            return "we " + (verb == "supplies" ? "supply" : verb.Substring(0, verb.Length - 1)) + " " + rest.Substring(verb.Length + 1);
    return statement;
}

// Product families and supplier roles the company states for itself.
static void Extract(Page page, Uri url, string stamp, string company, string verifiedCompany, FairEnrichmentResult result) {
    // A page counts as a product page when its path names products or a catalogue. Only then are
    // short listed lines read as products.
    bool productPage = Regex.IsMatch(Words(url.AbsolutePath), "\\b(products?|produits?|produkte|prodotti|productos|catalog(?:ue|o)?s?|katalog)\\b", Rules);
    int segments = 0;
    // Segments are lines and sentences: text is split at line breaks and after ".", "!" or "?".
    foreach (string raw in Regex.Split(page.Text, "[\\r\\n]+|(?<=[.!?])\\s+")) {
        // At most 600 segments are read per page.
        if (++segments > 600) return;
        string segment = Regex.Replace(raw, "\\s+", " ").Trim();
        // Segments longer than 320 characters, or containing a negation, are skipped.
        if (segment.Length == 0 || segment.Length > 320 || Negative(segment)) continue;
        string statement = Statement(verifiedCompany, segment);
        // Sentences about partners, customers or suppliers, about goods made by others, or using
        // "they" or "their", describe someone else's products.
        bool thirdParty = Regex.IsMatch(statement, "\\b(?:our|the|an?) (?:partners?|suppliers?|customers?|clients?)\\b|\\b(?:manufactured|made|produced|supplied|offered) by (?!us\\b)[a-z]|\\b(?:their|they)\\b", Rules);
        // A first-person offer, or a line that starts with "products" and is not about a third
        // party.
        bool offered = Regex.IsMatch(statement, "^(?:we (?:manufacture|produce|offer|supply|sell|design)|we are (?:an? |the )?(?:manufacturer|supplier|distributor|reseller|producer)|nous (?:fabriquons|offrons|proposons|fournissons)|our (?:products|range|catalogue)|nos produits|notre gamme)\\b", Rules) ||
            !thirdParty && Regex.IsMatch(statement, "^(?:products?|produits?)\\b", Rules);
        // On a product page, a short line of at most 12 words with no verb or relationship word is
        // read as a listed product.
        bool listed = productPage && !thirdParty && statement.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length <= 12 &&
            !Regex.IsMatch(statement, "\\b(?:is|are|manufactures|partners?|suppliers?|customers?|their|with)\\b", Rules);
        if (offered || listed) {
            // Only the offered part of the original segment is classified, so the application
            // after "for" never becomes a category.
            foreach (string category in FairProducts.CategoryIds(OfferedProductText(segment))) {
                if (result.Products.Any(p => p.CategoryId == category)) continue;
                result.Products.Add(new FairProductEvidence { CategoryId = category, Product = FairProducts.Label(category), PartReference = "", Scope = "company_website", EvidenceUrl = url.AbsoluteUri, EvidenceText = segment, VerifiedUtc = stamp });
            }
        }
        // Each role needs its own explicit first-person wording, matched on the rewritten
        // statement.
        if (Regex.IsMatch(statement, "^(?:we (?:manufacture|produce)|we are (?:an? )?manufacturer of|nous fabriquons|nous sommes (?:un )?fabricant de)\\b", Rules))
            AddRole(result, "component_manufacturer", url, segment, stamp, company, verifiedCompany);
        if (Regex.IsMatch(statement, "^we are (?:an? )?original equipment supplier (?:to|for) [a-z0-9]", Rules))
            AddRole(result, "oe_supplier", url, segment, stamp, company, verifiedCompany);
        if (Regex.IsMatch(statement, "^we are (?:an? )?(?:authorized|authorised) distributor (?:for|of) [a-z0-9]|^nous sommes (?:un )?distributeur agree (?:de|pour) [a-z0-9]", Rules))
            AddRole(result, "authorized_distributor", url, segment, stamp, company, verifiedCompany);
        if (Regex.IsMatch(statement, "^we are (?:an? )?(?:independent )?aftermarket manufacturer\\b|^we are (?:an? )?manufacturer of aftermarket\\b", Rules))
            AddRole(result, "aftermarket_manufacturer", url, segment, stamp, company, verifiedCompany);
        if (Regex.IsMatch(statement, "^we (?:are an? reseller (?:of|for)|resell)\\b", Rules))
            AddRole(result, "reseller", url, segment, stamp, company, verifiedCompany);
    }
}

static void AddRole(FairEnrichmentResult result, string role, Uri url, string excerpt, string stamp, string company, string verifiedCompany) {
    // Accepted when FairProducts supports the role for the excerpt under either the exhibitor's
    // name or the confirmed identity. The first excerpt for a role wins.
    if (!FairProducts.RoleSupported(role, excerpt, company) && !FairProducts.RoleSupported(role, excerpt, verifiedCompany)) return;
    if (result.SupplierRoles.Any(r => r.Role == role)) return;
    result.SupplierRoles.Add(new FairSupplierRoleEvidence { Role = role, Scope = "company_website", EvidenceUrl = url.AbsoluteUri, EvidenceText = excerpt, VerifiedUtc = stamp });
}

// A bounded HTTP/1.1 client for public company websites: public addresses
// only, verified TLS 1.2, at most eight requests, three redirects and 1 MB per page.
sealed class PublicWebsiteFetch {
    /// <summary>
    /// Called by Guard together with this client's own stopwatch.
    /// </summary>
    readonly Func<bool> cancelled;
    /// <summary>
    /// Runs from construction, so the 20-second limit covers all requests this client makes.
    /// </summary>
    readonly Stopwatch elapsed = Stopwatch.StartNew();
    /// <summary>
    /// Set by the first Fetch. Every later address, including redirects, is resolved against it.
    /// </summary>
    Uri home;
    /// <summary>
    /// Counts requests, redirects included, across all calls. The ninth request fails.
    /// </summary>
    int requests;
    public bool WwwVariants;
    /// <summary>
    /// The final address of the last successful fetch; "" before any.
    /// </summary>
    public string LastUrl = "";

    public PublicWebsiteFetch(Func<bool> cancel) { cancelled = cancel; }

    void Guard() { Stop(cancelled, elapsed); }

    /// <summary>
    /// Refuses loopback, 0/8, 10/8, 127/8, 224 and above, link-local 169.254/16, 172.16/12,
    /// 192.168/16, 100.64/10 and 198.18/15. For IPv6 only global unicast in 2000::/3 is accepted,
    /// and link-local, site-local, multicast and the documentation range are refused.
    /// </summary>
    static bool PublicAddress(IPAddress ip) {
        if (IPAddress.IsLoopback(ip)) return false;
        byte[] b = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork) {
            if (b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224) return false;
            if (b[0] == 169 && b[1] == 254) return false;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;
            return b[0] != 198 || b[1] != 18 && b[1] != 19;
        }
        if (ip.AddressFamily != AddressFamily.InterNetworkV6 || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast || (b[0] & 0xE0) != 0x20) return false;
        // 2001:db8::/32 is reserved for documentation.
        return !(b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x0D && b[3] == 0xB8);
    }

    /// <summary>
    /// Runs the lookup asynchronously and polls every 50 ms, so cancellation and the overall limit
    /// are honoured, and gives up after three seconds. A host with even one non-public address is
    /// refused altogether.
    /// </summary>
    IPAddress[] Resolve(string host) {
        IPAddress[] addresses = null;
        Exception failure = null;
        Stopwatch lookupTime = Stopwatch.StartNew();
        using (ManualResetEvent done = new ManualResetEvent(false)) {
            Dns.BeginGetHostAddresses(host, lookup => {
                try { addresses = Dns.EndGetHostAddresses(lookup); }
                catch (Exception ex) { failure = ex; }
                finally {
                    // The callback can run after the wait has timed out and the event has been
                    // disposed, so setting it may throw and is ignored.
                    try { done.Set(); } catch (ObjectDisposedException) { }
                }
            }, null);
            while (!done.WaitOne(50)) {
                Guard();
                if (lookupTime.ElapsedMilliseconds >= 3000) throw new InvalidOperationException("Company website DNS lookup timed out.");
            }
            Guard();
            if (failure != null || addresses == null || addresses.Length == 0 || addresses.Any(a => !PublicAddress(a)))
                throw new InvalidOperationException("Company website must resolve exclusively to public addresses.");
            return addresses;
        }
    }

    /// <summary>
    /// At most three requests per call: the address and up to two redirects, each resolved,
    /// connected and read with its own deadline.
    /// </summary>
    public string Fetch(string value) {
        // The first call resolves without an origin. Later calls must stay on home or, with
        // WwwVariants, its other spelling.
        Uri target = ResolveTarget(value, home, false, WwwVariants);
        if (target == null) throw new InvalidOperationException("Unsupported company website URL.");
        if (home == null) home = target;
        // When a base is set, the connection goes to it instead of the target host.
        Uri stand = endpointBase == null ? null : new Uri(endpointBase);
        for (int redirect = 0; redirect < 3; redirect++) {
            Guard();
            // Counted before connecting, so a failed attempt still uses up a request.
            if (++requests > 8) throw new InvalidOperationException("Company website request limit reached.");
            // With a base set, the base host is resolved by the system resolver and its addresses
            // are not checked for being public.
            IPAddress[] addresses = stand == null ? Resolve(target.DnsSafeHost) : Dns.GetHostAddresses(stand.DnsSafeHost);
            // The request deadline is the smaller of five seconds and the time left, and at least
            // 1 ms. At 17.2 s elapsed it is 2800 ms.
            int remaining = (int)Math.Max(1L, Math.Min(5000L, MaxElapsedMs - elapsed.ElapsedMilliseconds));
            Stopwatch requestTime = Stopwatch.StartNew();
            // Only the first resolved address is used.
            using (TcpClient client = new TcpClient(addresses[0].AddressFamily))
            using (Timer watchdog = new Timer(ignored => {
                try {
                    if (Cancelled(cancelled) || elapsed.ElapsedMilliseconds >= MaxElapsedMs || requestTime.ElapsedMilliseconds >= remaining) client.Close();
                } catch {
                    try { client.Close(); } catch { }
                }
            }, null, 50, 50)) {
                // The connection is made asynchronously and polled, so the deadline and
                // cancellation apply while it is pending.
                IAsyncResult connect = client.BeginConnect(addresses[0], stand == null ? target.Port : stand.Port, null, null);
                using (connect.AsyncWaitHandle) {
                    while (!connect.AsyncWaitHandle.WaitOne(50)) {
                        Guard();
                        if (requestTime.ElapsedMilliseconds >= remaining) throw new InvalidOperationException("Company website connection timed out.");
                    }
                }
                client.EndConnect(connect);
                Guard();
                // The socket must have connected to exactly the address that was resolved and
                // checked, and that address must be public unless a base is set.
                IPEndPoint remote = client.Client.RemoteEndPoint as IPEndPoint;
                if (remote == null || stand == null && !PublicAddress(remote.Address) || !remote.Address.Equals(addresses[0]))
                    throw new InvalidOperationException("Company website connection was not to its checked public address.");
                // The socket and the stream share the request deadline for every read and write.
                client.ReceiveTimeout = remaining;
                client.SendTimeout = remaining;
                Stream stream = client.GetStream();
                stream.ReadTimeout = remaining;
                stream.WriteTimeout = remaining;
                SslStream tls = null;
                try {
                    // The host in ASCII form is used both for the TLS server name and for the Host
                    // header.
                    string host = new IdnMapping().GetAscii(target.DnsSafeHost);
                    // With a base set, https targets are requested in plain text. Otherwise TLS
                    // 1.2 is required with certificate revocation checking, and a failure raises
                    // an AuthenticationException.
                    if (target.Scheme == "https" && stand == null) {
                        tls = new SslStream(stream, false);
                        tls.AuthenticateAsClient(host, null, SslProtocols.Tls12, true);
                        stream = tls;
                    }
                    byte[] request = Encoding.ASCII.GetBytes("GET " + (stand == null ? "" : stand.AbsolutePath + "/" + host) + target.PathAndQuery + " HTTP/1.1\r\nHost: " + host +
                        "\r\nUser-Agent: BrivaDor-TradeFairs/2 (limited company website lookup)\r\nAccept: text/html,application/xhtml+xml\r\nAccept-Encoding: gzip,deflate\r\nConnection: close\r\n\r\n");
                    stream.Write(request, 0, request.Length);
                    stream.Flush();
                    Guard();
                    int status;
                    Dictionary<string, string> headers = ReadHeaders(stream, out status);
                    // The Location header is resolved against the current address, so a chain of
                    // redirects can move step by step only between variants the rules allow. A
                    // missing Location resolves to null and is refused.
                    if (status >= 300 && status < 400) {
                        string location;
                        headers.TryGetValue("Location", out location);
                        Uri next = ResolveTarget(location, target, true, WwwVariants);
                        if (next == null) throw new InvalidOperationException("Cross-host, private or unsupported website redirect refused.");
                        target = next;
                        continue;
                    }
                    string contentType;
                    headers.TryGetValue("Content-Type", out contentType);
                    // Any status other than 200 after redirects is a failure.
                    if (status != 200) throw new InvalidOperationException("Company website returned HTTP " + status.ToString(IC) + ". No alternative route was attempted.");
                    // Only HTML and XHTML bodies are read.
                    if (contentType == null || !contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) && !contentType.StartsWith("application/xhtml+xml", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Company website did not return a public HTML page.");
                    byte[] body = ReadBody(stream, headers);
                    Guard();
                    // Set only once the body has been read, so a failed request leaves the
                    // previous value.
                    LastUrl = target.AbsoluteUri;
                    // The charset from Content-Type is used when it is known, otherwise UTF-8. A
                    // byte order mark in the body overrides either.
                    Encoding encoding = Encoding.UTF8;
                    Match charset = Regex.Match(contentType, "charset\\s*=\\s*[\"']?([a-z0-9_-]+)", Rules);
                    try {
                        if (charset.Success) encoding = Encoding.GetEncoding(charset.Groups[1].Value);
                    } catch (ArgumentException) { }
                    using (MemoryStream memory = new MemoryStream(body))
                    using (StreamReader reader = new StreamReader(memory, encoding, true))
                        return reader.ReadToEnd();
                } finally {
                    // Disposing the TLS stream also disposes the stream beneath it.
                    if (tls != null) tls.Dispose();
                    else stream.Dispose();
                }
            }
        }
        throw new InvalidOperationException("Company website redirect limit reached.");
    }

    /// <summary>
    /// Reads one CRLF-terminated line byte by byte, up to limit bytes. A bare LF, the end of the
    /// stream or an over-long line is an error.
    /// </summary>
    string Line(Stream stream, int limit) {
        List<byte> bytes = new List<byte>();
        while (bytes.Count < limit) {
            Guard();
            int next = stream.ReadByte();
            if (next < 0) throw new InvalidOperationException("Incomplete website HTTP response.");
            if (next == '\n') {
                if (bytes.Count == 0 || bytes[bytes.Count - 1] != '\r') throw new InvalidOperationException("Malformed website HTTP response.");
                bytes.RemoveAt(bytes.Count - 1);
                return Encoding.ASCII.GetString(bytes.ToArray());
            }
            bytes.Add((byte)next);
        }
        throw new InvalidOperationException("Website HTTP header exceeds the bounded limit.");
    }

    Dictionary<string, string> ReadHeaders(Stream stream, out int status) {
        string statusLine = Line(stream, 512);
        Match match = Regex.Match(statusLine, "^HTTP/1\\.[01] ([0-9]{3})(?: |$)");
        if (!match.Success) throw new InvalidOperationException("Unsupported website HTTP response.");
        // The regex has already allowed only three digits, so the parse cannot fail.
        status = int.Parse(match.Groups[1].Value, IC);
        Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int total = statusLine.Length;
        while (true) {
            string line = Line(stream, 8192);
            total += line.Length + 2;
            if (total > 32768) throw new InvalidOperationException("Website HTTP headers exceed the bounded limit.");
            if (line.Length == 0) break;
            int colon = line.IndexOf(':');
            if (colon <= 0 || char.IsWhiteSpace(line[0])) throw new InvalidOperationException("Malformed website HTTP header.");
            string name = line.Substring(0, colon).Trim();
            string value = line.Substring(colon + 1).Trim();
            if (headers.ContainsKey(name)) {
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) || name.Equals("Location", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Ambiguous website HTTP framing or redirect.");
                headers[name] = headers[name] + "," + value;
            } else {
                headers[name] = value;
            }
        }
        return headers;
    }

    // Copies amount bytes, or everything up to the end of the stream when amount is negative.
    void Copy(Stream source, MemoryStream output, long amount) {
        // Every block counts toward the 1 MB limit before it is written, so neither a raw nor a
        // decompressed body can exceed it.
        byte[] buffer = new byte[8192];
        long left = amount;
        while (left != 0) {
            Guard();
            // A known amount never reads past its end, so the bytes after a chunk stay in the
            // stream.
            int read = source.Read(buffer, 0, amount < 0 ? buffer.Length : (int)Math.Min(buffer.Length, left));
            if (read <= 0) {
                if (amount < 0) break;
                throw new InvalidOperationException("Incomplete website HTTP body.");
            }
            if (output.Length + read > MaxPageBytes) throw new InvalidOperationException("Company website page exceeds the 1 MB limit.");
            output.Write(buffer, 0, read);
            if (amount >= 0) left -= read;
        }
    }

    /// <summary>
    /// A body may use chunked encoding or Content-Length, never both. Without either it is read
    /// until the server closes the connection, which the Connection: close request makes the normal
    /// case.
    /// </summary>
    byte[] ReadBody(Stream stream, Dictionary<string, string> headers) {
        string transfer, contentLength, contentEncoding;
        headers.TryGetValue("Transfer-Encoding", out transfer);
        headers.TryGetValue("Content-Length", out contentLength);
        headers.TryGetValue("Content-Encoding", out contentEncoding);
        if (transfer != null && contentLength != null) throw new InvalidOperationException("Ambiguous website HTTP framing.");
        using (MemoryStream body = new MemoryStream()) {
            if (transfer != null) {
                if (!transfer.Equals("chunked", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unsupported website HTTP transfer encoding.");
                int chunks = 0;
                while (true) {
                    // At most 4096 chunks, each of at most 1 MB, while Copy holds the total to 1
                    // MB.
                    if (++chunks > 4096) throw new InvalidOperationException("Website HTTP chunk count exceeds the limit.");
                    // Chunk extensions after ";" are ignored.
                    string size = Line(stream, 128).Split(';')[0];
                    int length;
                    if (!int.TryParse(size, NumberStyles.AllowHexSpecifier, IC, out length) || length < 0 || length > MaxPageBytes)
                        throw new InvalidOperationException("Malformed or oversized website HTTP chunk.");
                    if (length == 0) {
                        int trailerBytes = 0;
                        while (true) {
                            // Trailer lines after the last chunk are limited to 8192 bytes
                            // together. Framing, type, encoding, location and host fields are not
                            // allowed there.
                            string trailer = Line(stream, 1024);
                            trailerBytes += trailer.Length + 2;
                            if (trailerBytes > 8192) throw new InvalidOperationException("Website HTTP trailers exceed the bounded limit.");
                            if (trailer.Length == 0) break;
                            int colon = trailer.IndexOf(':');
                            if (colon <= 0 || char.IsWhiteSpace(trailer[0]) ||
                                Regex.IsMatch(trailer.Substring(0, colon).Trim(), "^(?:Content-Length|Transfer-Encoding|Content-Type|Content-Encoding|Location|Host)$", Rules))
                                throw new InvalidOperationException("Malformed or unsafe website HTTP trailer.");
                        }
                        break;
                    }
                    Copy(stream, body, length);
                    // With a limit of two bytes this accepts only the bare CRLF after a chunk's
                    // data; anything else is an error.
                    if (Line(stream, 2).Length != 0) throw new InvalidOperationException("Malformed website HTTP chunk ending.");
                }
            } else {
                long length = -1;
                // NumberStyles.None allows only digits, so signs, spaces and hex are refused.
                if (contentLength != null && (!long.TryParse(contentLength, NumberStyles.None, IC, out length) || length < 0 || length > MaxPageBytes))
                    throw new InvalidOperationException("Company website page exceeds the 1 MB limit.");
                Copy(stream, body, length);
            }
            // Compressed bodies are decoded through Copy, so the decoded size is also held to 1
            // MB.
            if (string.IsNullOrEmpty(contentEncoding) || contentEncoding.Equals("identity", StringComparison.OrdinalIgnoreCase)) return body.ToArray();
            body.Position = 0;
            using (MemoryStream output = new MemoryStream()) {
                if (contentEncoding.Equals("gzip", StringComparison.OrdinalIgnoreCase)) {
                    using (GZipStream gzip = new GZipStream(body, CompressionMode.Decompress)) Copy(gzip, output, -1);
                } else if (contentEncoding.Equals("deflate", StringComparison.OrdinalIgnoreCase)) {
                    using (DeflateStream deflate = new DeflateStream(body, CompressionMode.Decompress)) Copy(deflate, output, -1);
                } else {
                    throw new InvalidOperationException("Unsupported website content encoding.");
                }
                return output.ToArray();
            }
        }
    }
}
}
}
