/*
 * FrenchWords spells whole numbers and dinar amounts in French. ImsPrint turns an ImsDoc into a
 * printable HTML invoice, quote, proforma or delivery note, unless CompanyTemplateRenderer
 * supplies its own output first. Seller details come from ImsStore.SellerOf, and the store
 * settings are used only when the document names no seller. The net total is spelled out through
 * FrenchWords.Dinars when the currency resolves to DZD. The page is saved under the store folder's
 * "documents" directory, and its path is returned.
 */
using System;
using System.Globalization;

namespace ValroLor
{
  // French amount in words ("mille trois cents dinars algériens").
  public static class FrenchWords
  {
    /// <summary>
    /// U holds 0 to 19. T is indexed by the tens digit, and entries 7 and 9 repeat 60 and 80
    /// because 70–79 and 90–99 are spelled as 60 or 80 plus 10–19.
    /// </summary>
    static readonly string[] U={"zéro","un","deux","trois","quatre","cinq","six","sept","huit","neuf","dix","onze","douze",
      "treize","quatorze","quinze","seize","dix-sept","dix-huit","dix-neuf"};
    static readonly string[] T={"","","vingt","trente","quarante","cinquante","soixante","soixante","quatre-vingt","quatre-vingt"};

    /// <summary>
    /// Takes n in 0..99. last says whether nothing follows, which allows the plural "s": 80 gives
    /// "quatre-vingts". Other examples: 71 gives "soixante et onze", 91 gives "quatre-vingt-onze",
    /// 21 gives "vingt et un" and 81 gives "quatre-vingt-un".
    /// </summary>
    static string Under100(int n,bool last)
    {
      if(n<20)return U[n];
      int t=n/10,u=n%10;
      if(t==7||t==9)return T[t]+(u==1&&t==7?" et ":"-")+U[10+u];
      if(u==0)return T[t]+(t==8&&last?"s":"");
      return T[t]+(u==1&&t!=8?" et ":"-")+U[u];
    }
    /// <summary>
    /// Returns "" for 0, which is why Number skips zero groups. "cent" takes an "s" only with
    /// nothing after it and last true: 300 gives "trois cents", but before "mille" it gives "trois
    /// cent".
    /// </summary>
    static string Under1000(int n,bool last)
    {
      int c=n/100,r=n%100; string s="";
      if(c>0)s=c==1?"cent":U[c]+" cent"+(r==0&&last?"s":"");
      if(r>0)s=s+(s!=""?" ":"")+Under100(r,last);
      return s;
    }
    /// <summary>
    /// Splits n into milliards, millions, thousands and units, and spells each non-zero group. The
    /// thousands group passes last=false because "mille" blocks plural agreement, and a group of
    /// exactly 1 is plain "mille". Example: 1300 gives "mille" plus "trois cents", so "mille trois
    /// cents".
    /// </summary>
    public static string Number(long n)
    {
      if(n==0)return "zéro";
      var p=new System.Collections.Generic.List<string>();
      long b=n/1000000000;
      long mi=(n/1000000)%1000;
      long th=(n/1000)%1000;
      long u=n%1000;
      if(b>0)p.Add(Under1000((int)b,true)+" milliard"+(b>1?"s":""));
      if(mi>0)p.Add(Under1000((int)mi,true)+" million"+(mi>1?"s":""));
      if(th>0)p.Add(th==1?"mille":Under1000((int)th,false)+" mille");
      if(u>0)p.Add(Under1000((int)u,true));
      return string.Join(" ",p.ToArray());
    }
    /// <summary>
    /// Whole dinars are the floor and centimes the rounded remainder: 1300.50 gives d=1300 and
    /// c=50, so "Mille trois cents dinars algériens et cinquante centimes". Exact millions or
    /// milliards take "de" ("deux millions de dinars"). 0 and 1 stay singular, and the first letter
    /// is capitalised.
    /// </summary>
    public static string Dinars(decimal amount)
    {
      amount=ImsStore.R2(amount);
      long d=(long)Math.Floor(amount); int c=(int)Math.Round((amount-d)*100,MidpointRounding.AwayFromZero);
      bool feminine=d>0 && d%1000000==0;
      string r=Number(d)+(feminine?" de":"")+" dinar"+(d>1?"s":"")+" algérien"+(d>1?"s":"");
      if(c>0)r+=" et "+Number(c)+" centime"+(c>1?"s":"");
      return char.ToUpper(r[0])+r.Substring(1);
    }
  }

  // printable HTML document with a print button.
  public static class ImsPrint
  {
    static readonly CultureInfo FR=new CultureInfo("fr-FR");
    /// <summary>
    /// Q shows up to two decimals and drops trailing zeros, for quantities and rates. M always
    /// shows two decimals, for money. Both use the French group and decimal separators.
    /// </summary>
    static string Q(decimal v){return v.ToString("#,##0.##",FR);}
    static string M(decimal v){return v.ToString("#,##0.00",FR);}
    static string H(string s){return System.Net.WebUtility.HtmlEncode(s??"");}
    static string Date(string iso)
    {
      // A date that cannot be parsed is printed exactly as stored instead of failing.
      DateTime d; if(!DateTime.TryParse(iso,CultureInfo.InvariantCulture,DateTimeStyles.None,out d))return iso;
      return d.ToString("dd/MM/yyyy",FR);
    }

    public static string Write(ImsStore ims,ImsDoc d,bool deliveryNote)
    {
      if(CompanyTemplateRenderer.TryWrite(ims,d,deliveryNote,out string generatedPrint))return generatedPrint;
      var c=ImsStore.SellerOf(d);
      // Lookup order is the seller's own values first, then store settings only when the document
      // has no Seller, and otherwise an empty string. Null values become empty.
      Func<string,string> S=k=>{string v; return c.TryGetValue(k,out v)?(v??""):(string.IsNullOrEmpty(d.Seller)&&ims.Settings.TryGetValue(k,out v)?(v??""):"");};
      // Falls back from the document's currency to the configured currency, then to "DA".
      string cur=d.Currency!=""?d.Currency:(S("currency")==""?"DA":S("currency"));
      // The delivery-note flag overrides the type. Any type other than QUO or PRO prints as
      // FACTURE, and a delivery note uses BlNo as its reference.
      string kind=deliveryNote?"BON DE LIVRAISON":d.Type=="QUO"?"DEVIS":d.Type=="PRO"?"FACTURE PROFORMA":"FACTURE";
      string refNo=deliveryNote?d.BlNo:d.No;
      var b=new System.Text.StringBuilder();
      b.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(H(kind+" "+refNo)).Append("</title><style>");
      b.Append("body{font-family:Arial,Helvetica,sans-serif;font-size:12px;color:#000;margin:24px}@page{size:A4;margin:14mm}");
      b.Append(".top{display:table;width:100%}.top>div{display:table-cell;vertical-align:top;width:50%}.co b{font-size:16px}");
      b.Append("h1{font-size:20px;margin:18px 0 6px;letter-spacing:1px}.box{border:1px solid #000;padding:8px;margin-top:6px}");
      b.Append("table.l{width:100%;border-collapse:collapse;margin-top:14px}table.l th,table.l td{border:1px solid #000;padding:5px}table.l th{background:#eee}");
      b.Append("td.n{text-align:right;white-space:nowrap}table.t{margin-left:auto;margin-top:10px;border-collapse:collapse}table.t td{padding:4px 8px;border:1px solid #000}");
      b.Append(".words{margin-top:14px}.sign{display:table;width:100%;margin-top:40px}.sign>div{display:table-cell;width:50%;height:90px;vertical-align:top}");
      b.Append(".cancel{color:#b00;font-size:18px;font-weight:bold;border:2px solid #b00;padding:6px;text-align:center;margin:10px 0}@media print{.noprint{display:none}}");
      b.Append("</style></head><body>");
      // The noprint class hides the button through the print media rule, so it does not appear on
      // paper.
      b.Append("<div class=\"noprint\" style=\"margin-bottom:10px\"><button onclick=\"window.print()\">Imprimer / Print</button></div>");
      b.Append("<div class=\"top\"><div class=\"co\"><b>").Append(H(S("company"))).Append("</b><br>").Append(H(S("activity")))
       .Append("<br>").Append(H(S("address")));
      if(S("phone")!="")b.Append("<br>Tél : ").Append(H(S("phone")));
      if(S("email")!="")b.Append("<br>").Append(H(S("email")));
      b.Append("<br>NIF : ").Append(H(S("nif"))).Append(" &nbsp; NIS : ").Append(H(S("nis"))).Append("<br>RC : ").Append(H(S("rc")))
       .Append(" &nbsp; AI : ").Append(H(S("ai")));
      b.Append("<br>Capital social : ").Append(H(S("capital")));
      if(S("rib")!="")b.Append("<br>RIB : ").Append(H(S("rib"))).Append(S("bank")!=""?" ("+H(S("bank"))+")":"");
      b.Append("</div><div><div class=\"box\"><b>Client :</b> ").Append(H(d.CustName));
      if(d.CustActivity!="")b.Append("<br>").Append(H(d.CustActivity));
      if(d.CustAddress!="")b.Append("<br>").Append(H(d.CustAddress));
      if(d.CustPhone!="")b.Append("<br>Tél : ").Append(H(d.CustPhone));
      if(d.CustNif!=""||d.CustNis!="")b.Append("<br>NIF : ").Append(H(d.CustNif)).Append(d.CustNis!=""?" &nbsp; NIS : "+H(d.CustNis):"");
      if(d.CustRc!=""||d.CustAi!="")b.Append("<br>RC : ").Append(H(d.CustRc)).Append(d.CustAi!=""?" &nbsp; AI : "+H(d.CustAi):"");
      b.Append("</div></div></div>");

      b.Append("<h1>").Append(H(kind)).Append(" N° ").Append(H(refNo)).Append("</h1>");
      b.Append("<div>Date : ").Append(H(Date(d.Date)));
      if(deliveryNote)b.Append(" &nbsp; | &nbsp; Facture N° ").Append(H(d.No));
      else if(d.Type=="FAC"&&d.BlNo!="")b.Append(" &nbsp; | &nbsp; BL N° ").Append(H(d.BlNo));
      // A source reference starting with "QUO-" is labelled as a quote; any other non-empty source
      // is labelled as a proforma.
      if(d.From!="")b.Append(d.From.StartsWith("QUO-", StringComparison.Ordinal)?" &nbsp; | &nbsp; Devis N° ":" &nbsp; | &nbsp; Proforma N° ").Append(H(d.From));
      if(!deliveryNote&&d.Payment!="")b.Append("<br>Mode de paiement : ").Append(H(ImsStore.PayLabelFr(d.Payment)));
      if(!deliveryNote&&d.DueDate!="")b.Append(" &nbsp; | &nbsp; Date de règlement : ").Append(H(Date(d.DueDate)));
      b.Append("</div>");
      if(d.Status=="cancelled")
        b.Append("<div class=\"cancel\">ANNULÉE").Append(d.CancelDate!=""?" LE "+H(Date(d.CancelDate)):"").Append("</div>");

      b.Append("<table class=\"l\"><tr><th>N°</th><th>Référence</th><th>Désignation</th><th>Qté</th>");
      // Delivery notes show quantities only, so the price columns, the totals and the amount in
      // words are all left out.
      if(!deliveryNote)b.Append("<th>P.U. HT (").Append(H(cur)).Append(")</th><th>Montant HT (").Append(H(cur)).Append(")</th>");
      b.Append("</tr>");
      int n=0;
      foreach(ImsLine l in d.Lines)
      {
        n++;
        b.Append("<tr><td class=\"n\">").Append(n).Append("</td><td>").Append(H(l.Number)).Append("</td><td>").Append(H(l.Name))
         .Append("</td><td class=\"n\">").Append(Q(l.Qty)).Append("</td>");
        if(!deliveryNote)b.Append("<td class=\"n\">").Append(M(l.Price)).Append("</td><td class=\"n\">").Append(M(l.Total)).Append("</td>");
        b.Append("</tr>");
      }
      b.Append("</table>");

      if(!deliveryNote)
      {
        b.Append("<table class=\"t\"><tr><td>Total HT</td><td class=\"n\">").Append(M(d.Ht)).Append("</td></tr>");
        b.Append("<tr><td>TVA ").Append(Q(d.TvaRate)).Append(" %</td><td class=\"n\">").Append(M(d.Tva)).Append("</td></tr>");
        b.Append("<tr><td>Total TTC</td><td class=\"n\">").Append(M(d.Ttc)).Append("</td></tr>");
        if(d.Timbre>0)b.Append("<tr><td>Droit de timbre</td><td class=\"n\">").Append(M(d.Timbre)).Append("</td></tr>");
        b.Append("<tr><td><b>Net à payer</b></td><td class=\"n\"><b>").Append(M(d.Net)).Append(" ").Append(H(cur)).Append("</b></td></tr></table>");
        // words: written in Algerian dinars only when the invoice is actually in DZD.
        string words=CurrencyLedger.Code(cur)=="DZD"?FrenchWords.Dinars(d.Net):(d.Net.ToString("N2",FR)+" "+cur);
        b.Append("<div class=\"words\">Arrêtée la présente ").Append(d.Type=="QUO"?"offre":(d.Type=="PRO"?"facture proforma":"facture"))
         .Append(" à la somme de : <b>").Append(H(words)).Append("</b></div>");
        // The exchange line appears only when a rate was recorded, and shows the rate, date,
        // source and the amount in base currency.
        if(d.FxRate>0)
          b.Append("<p>").Append(H(d.Currency)).Append(" → ").Append(H(d.BaseCurrency)).Append(" : ")
           .Append(d.FxRate.ToString("0.##########",CultureInfo.InvariantCulture)).Append(" · ").Append(H(d.FxDate)).Append(" · ")
           .Append(H(d.FxSource)).Append("<br>").Append(H(CurrencyText.T("moneyBaseAmount"))).Append(" : ").Append(M(d.BaseNet)).Append(" ").Append(H(d.BaseCurrency)).Append("</p>");

        b.Append("<div class=\"sign\"><div></div><div><b>Cachet et signature</b></div></div>");
      }
      else
      {
        b.Append("<div class=\"sign\"><div><b>Livré par</b></div><div><b>Reçu par (nom, date, signature)</b></div></div>");
      }
      b.Append("</body></html>");

      string dir=System.IO.Path.Combine(ims.Folder,"documents"); System.IO.Directory.CreateDirectory(dir);
      // The reference becomes the file name when it is a valid one. Otherwise a hash of it is
      // used, so the same reference always maps to the same file and a reprint overwrites it.
      string slug=refNo.IndexOfAny(System.IO.Path.GetInvalidFileNameChars())<0
        ?refNo:"document-"+CustomerQuoteSnapshot.Hash(refNo);
      string path=System.IO.Path.Combine(dir,slug+".html");
      System.IO.File.WriteAllText(path,b.ToString(),new System.Text.UTF8Encoding(true));   // BOM keeps é and ’ readable
      return path;
    }
  }
}
