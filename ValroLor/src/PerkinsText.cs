/*
 * Supplies Perkins catalogue messages and labels in five languages. On the first call to T, every
 * text is handed to L.A once under a "perkins." key. Every call then returns the result of L.T for
 * the prefixed key.
 */
using System.Windows.Forms;
namespace ValroLor {
 internal static class PerkinsText {
  /// <summary>
  /// Starts false and becomes true on the first call to T, so the texts are handed to L.A at most
  /// once per process.
  /// </summary>
  private static bool ready;
  /// <summary>
  /// Callers pass the key without its prefix, for example "next", which is looked up as
  /// "perkins.next".
  /// </summary>
  internal static string T(string key) {
   if (!ready) {
    // The flag is set before any L.A call, so if one of them throws, later calls still skip this
    // block and do not retry.
    ready=true;
    // Each call passes one key and then five texts in a fixed order: English, French, Spanish,
    // German, Chinese.
    L.A("perkins.notice","References cover the accessible official Perkins public shop; historical coverage is incomplete. Source listings establish no engine fitment, compatibility, approved interchangeability, current stock or price.","Les références couvrent la boutique publique officielle Perkins accessible ; la couverture historique est incomplète. Les sources n’établissent ni application moteur, ni compatibilité, interchangeabilité agréée, stock ou prix actuels.","Las referencias cubren la tienda pública oficial Perkins accesible; la cobertura histórica es incompleta. Las fuentes no establecen aplicación de motor, compatibilidad, intercambiabilidad aprobada, existencias ni precio actual.","Referenzen aus dem zugänglichen offiziellen öffentlichen Perkins-Shop; die historische Abdeckung ist unvollständig. Quellen belegen keine Motorpassung, Kompatibilität, genehmigte Austauschbarkeit, aktuellen Bestände oder Preise.","零件号覆盖可访问的 Perkins 官方公开商店，历史覆盖并不完整。来源列表不证明发动机适配、兼容性、获批互换、当前库存或价格。");
    L.A("perkins.unavailable","Perkins catalogue unavailable. Install or verify its separate catalogue pack; other brands remain available.","Catalogue Perkins indisponible. Installez ou vérifiez son pack séparé ; les autres marques restent disponibles.","Catálogo Perkins no disponible. Instale o verifique su paquete independiente; las otras marcas siguen disponibles.","Perkins-Katalog nicht verfügbar. Separates Katalogpaket installieren oder prüfen; andere Marken bleiben verfügbar.","Perkins 目录不可用。请安装或检查独立目录包；其他品牌仍可使用。");
    L.A("perkins.sources","Perkins source evidence","Sources Perkins","Fuentes Perkins","Perkins-Quellen","Perkins 来源证据");
    L.A("perkins.invalidQuery","Use up to 512 characters and 16 search words without control characters.","Utilisez au plus 512 caractères et 16 mots sans caractères de contrôle.","Use hasta 512 caracteres y 16 palabras sin caracteres de control.","Bis 512 Zeichen und 16 Suchwörter ohne Steuerzeichen verwenden.","最多使用512个字符和16个搜索词，不含控制字符。");
    // Each row holds a key suffix followed by the same five language texts. The "paged" row keeps
    // {0} and {1} placeholders for later formatting.
    string[][] labels=new string[][]{
     new[]{"previous","Previous page","Page précédente","Página anterior","Vorherige Seite","上一页"},new[]{"next","Next page","Page suivante","Página siguiente","Nächste Seite","下一页"},
     new[]{"paged","Showing {0} of {1} source records. Open source evidence for the remaining pages.","Affichage de {0} sources sur {1}. Ouvrez les sources pour les pages suivantes.","Se muestran {0} de {1} fuentes. Abra las fuentes para ver el resto.","{0} von {1} Quellen sichtbar. Weitere Seiten unter Quellen öffnen.","显示 {0}/{1} 条来源记录。打开来源证据查看其余页面。"},
     new[]{"assertion","Source assertion","Assertion de source","Afirmación de la fuente","Quellenaussage","来源陈述"},new[]{"qualification","Qualification","Qualification","Calificación","Einordnung","限定说明"},
     new[]{"rights","Rights","Droits","Derechos","Rechte","使用权"},new[]{"nativeNumber","Native reference","Référence originale","Referencia original","Originalreferenz","原始参考号"}};
    // Adds the prefix to the suffix, so the row "previous" becomes "perkins.previous" with l[1] to
    // l[5] as its texts.
    foreach(string[] l in labels)L.A("perkins."+l[0],l[1],l[2],l[3],l[4],l[5]);
   }
   return L.T("perkins."+key);
  }
 }
}
