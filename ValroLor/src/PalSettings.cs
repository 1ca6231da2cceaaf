using System;
using System.Collections.Generic;

namespace ValroLor
{
  /// <summary>The packing settings: named, default-filled and range-checked.</summary>
  public sealed class PalSettings
  {
    public double CogLen = 5, CogLenMax = 10;
    public double CogWid = 5;
    public double CogHeight = 50;

    /// <summary>Per metre, the floor test.</summary>
    public double Floor20 = 4500, Floor40 = 3000;

    public double FloorCap = 95, FloorAccept = 110;

    public double Support = 100;

    public double RelaxShare = 30;

    /// <summary>Clearances, in mm, and the void call.</summary>
    public int ClearTop = 100, ClearDoor = 50, Void = 150;

    public int Starts = 2000;

    /// <summary>The ceiling on the search, in seconds.</summary>
    public double Time = 10;

    /// <summary>Report weight: "declared" or "max".</summary>
    public string Weight = "declared";

    /// <summary>The PDF's language; "auto" or a language code.</summary>
    public string PdfLang = "auto";

    /// <summary>The carrier under the boxes; "none" for no pallet.</summary>
    public string PalletType = "eur";

    /// <summary>The custom pallet, when that is the type; both in mm, 0 where unused.</summary>
    public int PalletL, PalletW;

    /// <summary>The carrier's own floor, where it is known; -1 takes the type's own.</summary>
    public int PalletDeck = -1;

    /// <summary>The carrier's own tare, where it is known; -1 takes the type's own.</summary>
    public double PalletTare = -1;

    /// <summary>Tallest the whole unit may be, in mm.</summary>
    public int PalletH = 1600;

    /// <summary>Heaviest the whole unit may be, in kg.</summary>
    public double PalletKg = 1000;

    public double PalletSingle = 10;

    /// <summary>Whether pallets are stacked where they will fit; not by default.</summary>
    public bool PalletStack;

    /// <summary>A shallow copy.</summary>
    public PalSettings Copy() { return (PalSettings) MemberwiseClone(); }

    /// <summary>The carrier this reading means, or null for none; an unknown type falls back to "eur".</summary>
    public PalPalletSet PalletSet(string type, string h, string kg, string stack)
    {
      // An empty type argument falls back to the configured PalletType, so a per-call reading only
      // overrides when given.
      var use = string.IsNullOrEmpty(type) ? PalletType : type;
      if (use == "none") return null;
      // A custom carrier needs both sides set; its longer side always becomes L, so 1200 by 800
      // and 800 by 1200 give the same carrier.
      var t = use == "custom"
        ? PalletL > 0 && PalletW > 0
          ? new PalPalletType { Code = "custom", L = Math.Max(PalletL, PalletW), W = Math.Min(PalletL, PalletW),
              Tare = 25, Deck = 144 }
          : null
        : PalPalletTypes.Get(use);
      // An unknown code, or a custom type without both sides, lands here and takes the "eur"
      // carrier.
      if (t == null) t = PalPalletTypes.Get("eur");
      var p = new PalPalletSet { Type = t.Code, L = t.L, W = t.W,
        Tare = PalletTare >= 0 ? PalletTare : t.Tare,
        Deck = PalletDeck >= 0 ? PalletDeck : t.Deck,
        MaxH = PalletH, MaxKg = PalletKg, Single = PalletSingle, Stack = PalletStack, Time = Time };
      int h0;
      // NumberStyles.None rejects signs, spaces and separators, so only plain digits between 500
      // and 3000 override the height.
      if (!string.IsNullOrEmpty(h) && int.TryParse(h,
        System.Globalization.NumberStyles.None, C, out h0) && h0 >= 500 && h0 <= 3000)
        p.MaxH = h0;
      double k0;
      // A weight outside 50-3000 kg, or unparsable, leaves the configured PalletKg in place.
      if (!string.IsNullOrEmpty(kg) && double.TryParse(kg,
        System.Globalization.NumberStyles.Float, C, out k0) && k0 >= 50 && k0 <= 3000)
        p.MaxKg = k0;
      // Any stack value other than "yes" or "no" keeps the configured setting.
      if (stack == "yes" || stack == "no") p.Stack = stack == "yes";
      // The unit must stand at least 50 mm above the deck; with a 144 mm deck and a height of 150,
      // MaxH becomes 194.
      if (p.MaxH <= p.Deck + 50) p.MaxH = p.Deck + 50;
      return p;
    }

    /// <summary>
    /// Box codes starting with "20" use the 20-foot floor figure; every other code uses the 40-foot
    /// one.
    /// </summary>
    public double PerMetre(PalBox b) { return b.Code.StartsWith("20") ? Floor20 : Floor40; }

    static System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Read one; anything not given keeps the default. A reading out of range is a
    /// warning and keeps the default too, so a measure is never taken from a mistyped input.</summary>
    public static PalSettings Read(IDictionary<string, string> d, List<string> warnings)
    {
      var s = new PalSettings();
      // A null dictionary gives all defaults and adds no warnings.
      if (d == null) return s;
      Func<string, double, double, double, double> num = (key, def, lo, hi) =>
      {
        string raw;
        // A missing or blank key is not a warning; it silently keeps the default.
        if (!d.TryGetValue(key, out raw) || (raw ?? "").Trim() == "") return def;
        bool exc; double mag;
        // A trailing percent sign is dropped, so "95%" and "95" read the same.
        var raw2 = (raw ?? "").Trim().TrimEnd('%').Trim();
        var v = PalNum.Parse(raw2, out exc, out mag);
        // NaN from the parser counts as out of range, so an unreadable number warns and falls back
        // like an out-of-range one.
        if (double.IsNaN(v) || v < lo || v > hi)
        {
          if (warnings != null)
            warnings.Add(L.F("palSetBad", key, raw, lo.ToString("0.##", C) + "-" + hi.ToString("0.##", C), def.ToString("0.##", C)));
          return def;
        }
        return v;
      };
      s.CogLen = num("pal.cog.len", 5, 1, 10);
      s.CogLenMax = num("pal.cog.len.max", 10, 5, 10);
      // The maximum is raised to the base when entered below it, keeping CogLen <= CogLenMax.
      if (s.CogLenMax < s.CogLen) s.CogLenMax = s.CogLen;
      s.CogWid = num("pal.cog.wid", 5, 1, 20);
      s.CogHeight = num("pal.cog.height", 50, 30, 70);
      s.Floor20 = num("pal.floor.20", 4500, 1000, 8000);
      s.Floor40 = num("pal.floor.40", 3000, 1000, 8000);
      s.FloorCap = num("pal.floor.cap", 95, 80, 100);
      s.FloorAccept = num("pal.floor.accept", 110, 100, 110);
      s.Support = num("pal.support", 100, 70, 100);
      s.RelaxShare = num("pal.relax.share", 30, 10, 50);
      // Integer settings are checked before rounding, so 0.4 passes the 0-300 range and becomes 0.
      s.ClearTop = (int) Math.Round(num("pal.clear.top", 100, 0, 300));
      s.ClearDoor = (int) Math.Round(num("pal.clear.door", 50, 0, 300));
      s.Void = (int) Math.Round(num("pal.void", 150, 50, 300));
      s.Starts = (int) Math.Round(num("pal.starts", 2000, 20, 20000));
      s.Time = num("pal.time", 10, 1, 120);
      Func<string, string, string[], string> en = (key, def, ok) =>
      {
        string raw;
        if (!d.TryGetValue(key, out raw) || (raw ?? "").Trim() == "") return def;
        var v = (raw ?? "").Trim().ToLowerInvariant();
        if (Array.IndexOf(ok, v) >= 0) return v;
        if (warnings != null) warnings.Add(L.F("palSetBad", key, raw, string.Join(", ", ok), def));
        return def;
      };
      s.PalletType = en("pal.pallet.type", "eur", PalPalletTypes.Codes);
      // The default 0 lies outside 300-2500, but a blank key returns it unchecked, so 0 means
      // unset; an entered value below 300 warns and also gives 0.
      s.PalletL = (int) Math.Round(num("pal.pallet.l", 0, 300, 2500));
      s.PalletW = (int) Math.Round(num("pal.pallet.w", 0, 300, 2500));
      // A custom type without both sides set is turned back into "eur" with a warning, before the
      // carrier is built.
      if (s.PalletType == "custom" && (s.PalletL <= 0 || s.PalletW <= 0))
      {
        if (warnings != null) warnings.Add(L.F("palSetBad", "pal.pallet.type", "custom", "pal.pallet.l, pal.pallet.w", "eur"));
        s.PalletType = "eur";
      }
      // As with the sides, the -1 default falls outside the range and means "take the type's own".
      s.PalletTare = num("pal.pallet.tare", -1, 0, 200);
      s.PalletDeck = (int) Math.Round(num("pal.pallet.deck", -1, 0, 300));
      s.PalletH = (int) Math.Round(num("pal.pallet.h", 1600, 500, 3000));
      s.PalletKg = num("pal.pallet.kg", 1000, 50, 3000);
      s.PalletSingle = num("pal.pallet.single", 10, 0, 100);
      s.PalletStack = en("pal.pallet.stack", "no", new[] { "no", "yes" }) == "yes";
      s.Weight = en("pal.weight", "declared", new[] { "declared", "max" });
      // The value is checked and warned about but not stored on the settings.
      en("pal.book.lang", "fr", new[] { "ui", "en", "fr", "es", "de", "zh" });
      s.PdfLang = en("pal.pdf.lang", "auto", new[] { "auto", "en", "fr", "es", "de" });
      return s;
    }
  }

}
