/*
 * Builds a CompanyInvoiceProposal from one local invoice sample, picking a reader by extension or
 * file type (PDF text or OCR, image OCR, Word layout, workbook or plain lines) and placing each
 * extracted piece as a positioned CompanySourceText on a numbered CompanySourcePage. Page finds or
 * creates pages on demand, so readers and later passes share the proposal's Pages list. Once text
 * is placed, the first page's size becomes the template size if it is in range, and layout
 * inference runs over the result. Any exception becomes a warning with Partial set, so Read always
 * returns a proposal. CompanyCountries supplies the country list, suggested language and currency,
 * and the identifier fields for each country.
 */
namespace ValroLor {
  using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq;
  public static class CompanyCountries {
    /// <summary>
    /// Fallback names only: entries are "code:name" joined by '|', and a code is used only when
    /// neither the cultures nor TaxProfiles gave it a name.
    /// </summary>
    const string worldwide="AD:Andorra|AE:United Arab Emirates|AF:Afghanistan|AG:Antigua and Barbuda|AI:Anguilla|AL:Albania|AM:Armenia|AO:Angola|AQ:Antarctica|AR:Argentina|AS:American Samoa|AT:Austria|AU:Australia|AW:Aruba|AX:Åland Islands|AZ:Azerbaijan|BA:Bosnia and Herzegovina|BB:Barbados|BD:Bangladesh|BE:Belgium|BF:Burkina Faso|BG:Bulgaria|BH:Bahrain|BI:Burundi|BJ:Benin|BL:Saint Barthélemy|BM:Bermuda|BN:Brunei|BO:Bolivia|BQ:Bonaire Sint Eustatius and Saba|BR:Brazil|BS:Bahamas|BT:Bhutan|BV:Bouvet Island|BW:Botswana|BY:Belarus|BZ:Belize|CA:Canada|CC:Cocos Islands|CD:Congo Democratic Republic|CF:Central African Republic|CG:Congo|CH:Switzerland|CI:Côte d’Ivoire|CK:Cook Islands|CL:Chile|CM:Cameroon|CN:China|CO:Colombia|CR:Costa Rica|CU:Cuba|CV:Cabo Verde|CW:Curaçao|CX:Christmas Island|CY:Cyprus|CZ:Czechia|DE:Germany|DJ:Djibouti|DK:Denmark|DM:Dominica|DO:Dominican Republic|DZ:Algeria|EC:Ecuador|EE:Estonia|EG:Egypt|EH:Western Sahara|ER:Eritrea|ES:Spain|ET:Ethiopia|FI:Finland|FJ:Fiji|FK:Falkland Islands|FM:Micronesia|FO:Faroe Islands|FR:France|GA:Gabon|GB:United Kingdom|GD:Grenada|GE:Georgia|GF:French Guiana|GG:Guernsey|GH:Ghana|GI:Gibraltar|GL:Greenland|GM:Gambia|GN:Guinea|GP:Guadeloupe|GQ:Equatorial Guinea|GR:Greece|GS:South Georgia and South Sandwich Islands|GT:Guatemala|GU:Guam|GW:Guinea-Bissau|GY:Guyana|HK:Hong Kong|HM:Heard Island and McDonald Islands|HN:Honduras|HR:Croatia|HT:Haiti|HU:Hungary|ID:Indonesia|IE:Ireland|IL:Israel|IM:Isle of Man|IN:India|IO:British Indian Ocean Territory|IQ:Iraq|IR:Iran|IS:Iceland|IT:Italy|JE:Jersey|JM:Jamaica|JO:Jordan|JP:Japan|KE:Kenya|KG:Kyrgyzstan|KH:Cambodia|KI:Kiribati|KM:Comoros|KN:Saint Kitts and Nevis|KP:North Korea|KR:South Korea|KW:Kuwait|KY:Cayman Islands|KZ:Kazakhstan|LA:Laos|LB:Lebanon|LC:Saint Lucia|LI:Liechtenstein|LK:Sri Lanka|LR:Liberia|LS:Lesotho|LT:Lithuania|LU:Luxembourg|LV:Latvia|LY:Libya|MA:Morocco|MC:Monaco|MD:Moldova|ME:Montenegro|MF:Saint Martin|MG:Madagascar|MH:Marshall Islands|MK:North Macedonia|ML:Mali|MM:Myanmar|MN:Mongolia|MO:Macao|MP:Northern Mariana Islands|MQ:Martinique|MR:Mauritania|MS:Montserrat|MT:Malta|MU:Mauritius|MV:Maldives|MW:Malawi|MX:Mexico|MY:Malaysia|MZ:Mozambique|NA:Namibia|NC:New Caledonia|NE:Niger|NF:Norfolk Island|NG:Nigeria|NI:Nicaragua|NL:Netherlands|NO:Norway|NP:Nepal|NR:Nauru|NU:Niue|NZ:New Zealand|OM:Oman|PA:Panama|PE:Peru|PF:French Polynesia|PG:Papua New Guinea|PH:Philippines|PK:Pakistan|PL:Poland|PM:Saint Pierre and Miquelon|PN:Pitcairn|PR:Puerto Rico|PS:Palestine|PT:Portugal|PW:Palau|PY:Paraguay|QA:Qatar|RE:Réunion|RO:Romania|RS:Serbia|RU:Russia|RW:Rwanda|SA:Saudi Arabia|SB:Solomon Islands|SC:Seychelles|SD:Sudan|SE:Sweden|SG:Singapore|SH:Saint Helena Ascension and Tristan da Cunha|SI:Slovenia|SJ:Svalbard and Jan Mayen|SK:Slovakia|SL:Sierra Leone|SM:San Marino|SN:Senegal|SO:Somalia|SR:Suriname|SS:South Sudan|ST:São Tomé and Príncipe|SV:El Salvador|SX:Sint Maarten|SY:Syria|SZ:Eswatini|TC:Turks and Caicos Islands|TD:Chad|TF:French Southern Territories|TG:Togo|TH:Thailand|TJ:Tajikistan|TK:Tokelau|TL:Timor-Leste|TM:Turkmenistan|TN:Tunisia|TO:Tonga|TR:Türkiye|TT:Trinidad and Tobago|TV:Tuvalu|TW:Taiwan|TZ:Tanzania|UA:Ukraine|UG:Uganda|UM:United States Minor Outlying Islands|US:United States|UY:Uruguay|UZ:Uzbekistan|VA:Holy See|VC:Saint Vincent and the Grenadines|VE:Venezuela|VG:British Virgin Islands|VI:United States Virgin Islands|VN:Vietnam|VU:Vanuatu|WF:Wallis and Futuna|WS:Samoa|YE:Yemen|YT:Mayotte|ZA:South Africa|ZM:Zambia|ZW:Zimbabwe";
    public static List<CompanyCountry> All() {
      // Ordinal sorting gives one entry per code, and the returned list comes out ordered by code.
      SortedDictionary<string,string> names=new SortedDictionary<string,string>(StringComparer.Ordinal);
      foreach(CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures)) {
        // Cultures whose region cannot be built throw ArgumentException and are skipped; only
        // two-letter alphabetic codes are kept.
        try { RegionInfo region=new RegionInfo(culture.Name); string code=region.TwoLetterISORegionName;
          if(code.Length==2&&code.All(char.IsLetter))names[code]=region.EnglishName;
        } catch(ArgumentException) { }
      }
      foreach(string code in TaxProfiles.CountryCodes())
        if(!names.ContainsKey(code))try { names[code]=new RegionInfo(code).EnglishName; } catch(ArgumentException) { names[code]=code; }
      foreach(string entry in worldwide.Split('|')) { int n=entry.IndexOf(':'); string code=entry.Substring(0,n); if(!names.ContainsKey(code))names[code]=entry.Substring(n+1); }
      return names.Select(kv=>new CompanyCountry { Code=kv.Key, Name=kv.Value }).ToList();
    }
    public static string SuggestedLanguage(string country) {
      // Null becomes empty and matching ignores case, so "ch" gives "de", and an empty or unlisted
      // code gives "en".
      string c=(country??"").ToUpperInvariant();
      if(In(c,"DZ FR BE BF BI BJ CD CF CG CI CM DJ GA GN GP HT LU MC MG ML MQ NC NE PF RE RW SC SN TD TG YT"))return "fr";
      if(In(c,"AR BO CL CO CR CU DO EC ES GQ GT HN MX NI PA PE PR PY SV UY VE"))return "es";
      if(In(c,"AT DE LI CH"))return "de";
      if(In(c,"CN HK MO TW"))return "zh";
      return "en";
    }
    /// <summary>
    /// Exact token match against the space-separated list, so a partial code such as "F" never
    /// matches "FR".
    /// </summary>
    static bool In(string code,string list){return list.Split(' ').Contains(code);}
    public static string SuggestedCurrency(string country) {
      string c=(country??"").ToUpperInvariant();
      // DZ is answered here before the Currencies lookup is consulted.
      if(c=="DZ")return "DZD";
      string currency=Currencies.OfCountry(c);
      // An empty answer from Currencies falls through to the RegionInfo currency, and a code
      // RegionInfo rejects yields "".
      if(currency!="")return currency;
      try { return new RegionInfo(c).ISOCurrencySymbol; } catch(ArgumentException){return "";}
    }
    public static List<CompanyIdentifier> Identifiers(string country) {
      string raw;
      // Null or unlisted countries get the generic registration, tax and VAT fields from the
      // default case.
      switch ((country??"").ToUpperInvariant()) {
        case "DZ": raw="nif:NIF|nis:NIS|rc:RC|ai:Article d’imposition"; break;
        case "FR": raw="siren:SIREN|siret:SIRET|vat:TVA intracommunautaire|rcs:RCS"; break;
        case "GB": raw="company_number:Company number|vat:VAT number"; break;
        case "US": raw="ein:EIN|registration:Business registration"; break;
        case "CA": raw="business_number:Business number|gst_hst:GST/HST registration"; break;
        case "DE": raw="register:Handelsregister|vat:USt-IdNr.|tax:Steuernummer"; break;
        case "ES": raw="nif:NIF|registration:Registro Mercantil"; break;
        case "IT": raw="vat:Partita IVA|tax:Codice fiscale|rea:REA"; break;
        case "CN": raw="registration:Unified social credit code"; break;
        case "AU": raw="abn:ABN|acn:ACN"; break;
        case "IN": raw="gstin:GSTIN|pan:PAN|cin:CIN"; break;
        case "ID": raw="npwp:NPWP|nitku:NITKU"; break;
        case "BR": raw="cnpj:CNPJ|ie:Inscrição Estadual"; break;
        case "ZA": raw="vat:VAT registration number"; break;
        case "MA": raw="ice:ICE|if:Identifiant fiscal|rc:Registre de commerce"; break;
        case "TN": raw="tax:Matricule fiscal|registration:Registre national des entreprises"; break;
        default: raw="registration:Business registration|tax:Tax identifier|vat:VAT / sales tax registration"; break;
      }
      // Each pair splits at its first colon into Key and Label, keeping the listed order.
      return raw.Split('|').Select(pair=>{int n=pair.IndexOf(':');return new CompanyIdentifier{Key=pair.Substring(0,n),Label=pair.Substring(n+1)};}).ToList();
    }
  }
  public static class CompanyInvoiceImport {
    public const string Filter="Invoice samples|*.pdf;*.docx;*.docm;*.dotx;*.dotm;*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.gif;*.xlsx;*.xlsm;*.xls;*.csv;*.tsv;*.txt";
    const string LegacyXls="Legacy XLS worksheet visibility cannot be verified safely. No XLS content was imported. Save a local copy as XLSX or CSV, or enter company fields manually.";
    public static CompanyInvoiceProposal Read(string path) {
      // The template is set before the try so a failed read still returns a standard template.
      CompanyInvoiceProposal p=new CompanyInvoiceProposal { Template=CompanyInvoiceTemplate.Standard() };
      try {
        // Recorded before the existence check so the path is kept even when that check throws.
        p.SourcePath=Path.GetFullPath(path);
        // 64 MiB is 67,108,864 bytes; a missing or larger file throws here and the catch below
        // turns it into a warning.
        if(!File.Exists(path)||new FileInfo(path).Length>64L*1024*1024)throw new IOException("Sample is missing or exceeds 64 MiB.");
        string ext=Path.GetExtension(path).ToLowerInvariant();
        if(ext==".pdf") {
          bool scanned,protectedPdf,partial; List<PdfRow> rows=PdfText.Rows(path,out scanned,out protectedPdf,out partial);
          p.Scanned=scanned; p.Protected=protectedPdf; p.Partial=partial;
          // Pages from ReadPages come first; Page below reuses them by number and only creates
          // pages the rows refer to beyond them.
          CompanyLocalDocument.ReadPages(p);
          foreach(PdfRow row in rows.Take(12000)) {
            var page=Page(p,row.Page);
            // Y is flipped from the row baseline and clamped at 0: a 842-high page with row Y 700
            // and size 10 gives Y 132 and height 13.5. Width is at least 20, height at least 12,
            // size at least 6.
            foreach(PdfCell cell in row.Cells) page.Text.Add(new CompanySourceText{Page=row.Page,X=cell.X,Y=Math.Max(0,page.Height-row.Y-row.Size),Width=Math.Max(20,cell.X2-cell.X),Height=Math.Max(12,row.Size*1.35),Size=Math.Max(6,row.Size),Text=cell.Text});
          }
          // OCR runs only when no text rows came out and the PDF is not protected.
          if(rows.Count==0&&!protectedPdf)CompanyLocalDocument.ReadOcr(p);
          if(protectedPdf)p.Warnings.Add("Protected PDF: no password is requested or saved. Use an unlocked local copy or enter fields manually.");
          if(partial)p.Warnings.Add("PDF extraction is partial. Check every page and candidate; unsupported content may be missing.");
        }
        else if(PartListImageInput.IsSupportedFile(path)) {
          CompanyLocalDocument.AddImagePages(p,path); p.Scanned=true; CompanyLocalDocument.ReadOcr(p);
        }
        else if(WordDocx.IsWordName(path)) {
          WordDocx.Document wd=WordDocx.TryRead(path);
          // A Word-named file that TryRead cannot open goes to the workbook reader, which throws
          // invDamaged if it also finds no sheets.
          if(wd==null) Workbook(p,path);
          else {
            int total; bool partial; List<WordDocx.Placed> placed=WordDocx.Layout(wd,12000,out total,out partial);
            CompanySourcePage[] pages=new CompanySourcePage[Math.Max(1,Math.Min(total,50))];
            for(int i=0;i<pages.Length;i++){pages[i]=new CompanySourcePage{Number=i,Width=wd.PageWidth,Height=wd.PageHeight}; p.Pages.Add(pages[i]);}
            foreach(WordDocx.Placed w in placed) if(w.Page>=0&&w.Page<pages.Length)pages[w.Page].Text.Add(new CompanySourceText{Page=w.Page,X=w.X,Y=w.Y,Width=w.Width,Height=w.Height,Size=w.Size,Text=w.Text});
            p.Partial=wd.Truncated||partial;
            p.Warnings.Add("Word document: text, tables, page header and footer and text boxes were read. Word has no fixed page layout, so the positions are approximate (from its page size, margins, table columns and alignment). The page cannot be shown as a picture here: choose your logo with Choose logo….");
            if(wd.Truncated||partial)p.Warnings.Add("Only part of the Word document was read; review every page and candidate.");
          }
        }
        else if(WordDocx.IsOldWordName(path)) {
          p.Partial=true;p.Warnings.Add("Old Word documents (.doc) cannot be read. Open it in Word, save a copy as Word Document (.docx), then import that copy.");
        }
        else if(ext==".xls") { p.Partial=true;p.Warnings.Add(LegacyXls); }
        else if(ext==".xlsx"||ext==".xlsm") Workbook(p,path);
        else {
          // Every remaining extension, such as CSV, TSV or TXT, goes through InvoiceImport.Read.
          ImportResult imported=InvoiceImport.Read(path); p.Protected=imported.Protected;p.Partial=imported.Truncated;p.Scanned=imported.Scanned;
          if(imported.Error!="")p.Warnings.Add(imported.Error);
          if(imported.Truncated)p.Warnings.Add("Only part of the workbook/text was read.");
          List<string> rows=imported.CellLines;
          for(int i=0;i<Math.Min(rows.Count,12000);i++){
            int n=i/55;
            Page(p,n).Text.Add(new CompanySourceText{Page=n,X=36,Y=36+i%55*14,Width=523,Height=14,Text=rows[i]});
          }
          p.Warnings.Add("Spreadsheet/text samples supply company candidates; page positions are approximate. Hidden worksheet cells are excluded.");
        }
        // Guarantees Pages[0] exists for the size check on the next line.
        if(p.Pages.Count==0)Page(p,0);
        // Both sides must lie within 144..1440 inclusive; otherwise the standard template size is
        // left unchanged.
        bool sizeSupported=p.Pages[0].Width>=144&&p.Pages[0].Width<=1440&&p.Pages[0].Height>=144&&p.Pages[0].Height<=1440;
        if(sizeSupported){p.Template.PageWidth=p.Pages[0].Width;p.Template.PageHeight=p.Pages[0].Height;}
        else p.Warnings.Add("Source page size/aspect ratio is outside supported invoice dimensions. Original preview retained; use the editable standard page and manually place/crop elements.");
        // Inference always runs, but reconstruction only when the template took the source page
        // size.
        CompanyInvoiceLayoutAnalysis.Infer(p); if(sizeSupported)CompanyInvoiceLayoutAnalysis.Reconstruct(p);
      } catch(Exception ex) { p.Warnings.Add("Sample could not be fully read: "+Why(ex));p.Partial=true;if(p.Pages.Count==0)Page(p,0); }
      // Added on every path, including after a caught failure.
      p.Warnings.Add("Choose which company is yours and accept each field explicitly. OCR and layout suggestions require review. Fonts use local substitutions; logos/colours/separators need manual review.");
      return p;
    }
    /// <summary>
    /// Linear lookup by Number; new pages are appended in order of first use, so list order need
    /// not match page numbers.
    /// </summary>
    static CompanySourcePage Page(CompanyInvoiceProposal p,int n){CompanySourcePage page=p.Pages.FirstOrDefault(x=>x.Number==n);if(page==null){page=new CompanySourcePage{Number=n};p.Pages.Add(page);}return page;}
    /// <summary>
    /// Returns the bare exception message when ReadReason yields exactly the invReadError text for
    /// it, otherwise ReadReason's own text.
    /// </summary>
    static string Why(Exception e){string r=InvoiceImport.ReadReason(e);return r==L.F("invReadError",e.Message)?e.Message:r;}
    static void Workbook(CompanyInvoiceProposal p,string path) {
      // Only the first four bytes are read; a file starting with these four bytes gets the legacy
      // XLS warning and nothing is imported, whatever its extension.
      byte[] signature=new byte[4]; int read; using(FileStream s=InvoiceImport.OpenShared(path))read=s.Read(signature,0,4);
      if(read==4&&signature[0]==0xD0&&signature[1]==0xCF&&signature[2]==0x11&&signature[3]==0xE0){p.Partial=true;p.Warnings.Add(LegacyXls);return;}
      bool partial;List<Xlsx.Sheet> sheets=Xlsx.Sheets(path,12000,128,out partial,true);
      if(sheets.Count==0&&WordDocx.IsWordName(path))throw new InvoiceImport.ReadProblem("invDamaged");
      p.Partial=partial;
      // Hidden sheets are skipped, each row's cells are joined with tabs, and blank or
      // whitespace-only lines are dropped before layout.
      List<string> rows=sheets.Where(x=>!x.Hidden).SelectMany(x=>x.Rows).Select(row=>string.Join("\t",row.ToArray())).Where(x=>!string.IsNullOrWhiteSpace(x)).ToList();
      // Same 55-lines-per-page, 14-unit spacing as the text path, with no further cap beyond the
      // 12000 passed to Xlsx.Sheets.
      for(int i=0;i<rows.Count;i++){int n=i/55;Page(p,n).Text.Add(new CompanySourceText{Page=n,X=36,Y=36+i%55*14,Width=523,Height=14,Text=rows[i]});}
      p.Warnings.Add("Hidden worksheets excluded. Spreadsheet layout positions are approximate.");if(partial)p.Warnings.Add("Workbook extraction is partial; review visible source sheets.");
    }
  }
}
