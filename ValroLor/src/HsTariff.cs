/*
 * Plain data holders for a tariff, its lines and its rules. String and array fields start out
 * empty, so new instances carry no nulls.
 */
namespace ValroLor {
    public class HsTariff { public string Code=""; public string Lang=""; public string Date=""; public string Licence=""; public int Digits; public int Lines; public string[] Countries=new string[0];}
    public class HsLine { public int Tariff; public string Code=""; public string Hs6=""; public string Desc=""; public string Path=""; public string DescFr=""; public string DescEn=""; public string Unit=""; public string Duty="";}
    public class HsRule { public string Category=""; public string Hs6=""; public string Flag=""; public string[][] Phrases=new string[0][];}
}
