/*
 * Supplies the captions, shortcut labels, tooltips and reading guide for the text-size controls
 * and the File, Options and Help menus. Each property calls P every time it is read. Nothing is
 * cached, so a change of L.Cur shows on the next read. The numbers in the texts (100%, 150%, 110%)
 * are written out literally rather than taken from ReadabilityPreference.
 */
namespace ValroLor
{
    /// <summary>
    /// Texts of the File, Options and Help menus and the text-size toolbar. P picks the version of
    /// one text for the current language; the texts are given in the order English, French,
    /// Spanish, German, Chinese, and languages 5 and 6 come from the bundled translations.
    /// </summary>
    public static class ReadabilityText
    {
        /// <summary>
        /// The five arguments go into an array in the fixed order en, fr, es, de, zh, and that
        /// array goes with L.Cur to AdditionalUiLanguages.Select, which picks the text. Every
        /// caller must keep this argument order: a swapped pair would show one language's text
        /// under another.
        /// </summary>
        public static string P(string en, string fr, string es, string de, string zh)
        { return AdditionalUiLanguages.Select(new[] { en, fr, es, de, zh }, L.Cur); }

        /// <summary>
        /// In a menu caption, &amp; marks the following letter as the access key (Alt+F opens
        /// File). The Chinese texts have no Latin letter to mark, so the key is appended in
        /// brackets, as in 文件(&amp;F).
        /// </summary>
        public static string File { get { return P("&File", "&Fichier", "&Archivo", "&Datei", "文件(&F)"); } }
        public static string Exit { get { return P("E&xit", "&Quitter", "&Salir", "&Beenden", "退出(&X)"); } }
        public static string Options { get { return P("&Options", "&Options", "&Opciones", "&Optionen", "选项(&O)"); } }
        /// <summary>
        /// Larger and Smaller name the same actions that ReadabilityInput takes from Ctrl++, Ctrl+-
        /// and the Ctrl mouse wheel. These captions only label them.
        /// </summary>
        public static string Larger { get { return P("Larger text", "Texte plus grand", "Texto más grande", "Größerer Text", "放大文字"); } }
        public static string Smaller { get { return P("Smaller text", "Texte plus petit", "Texto más pequeño", "Kleinerer Text", "缩小文字"); } }
        /// <summary>
        /// Most languages use the same shortcut label. German writes Strg for the Control key, so
        /// these labels are also chosen per language through P.
        /// </summary>
        public static string KeyLarger { get { return P("Ctrl++", "Ctrl++", "Ctrl++", "Strg++", "Ctrl++"); } }
        public static string KeySmaller { get { return P("Ctrl+-", "Ctrl+-", "Ctrl+-", "Strg+-", "Ctrl+-"); } }
        public static string KeyReset { get { return P("Ctrl+0", "Ctrl+0", "Ctrl+0", "Strg+0", "Ctrl+0"); } }
        public static string Reset { get { return P("Normal size", "Taille normale", "Tamaño normal", "Normale Größe", "正常大小"); } }
        public static string Help { get { return P("&Help", "&Aide", "A&yuda", "&Hilfe", "帮助(&H)"); } }
        public static string Guide { get { return P("Text size & reading guide", "Guide de taille & lecture", "Guía de tamaño & lectura", "Textgröße & Lesehilfe", "文字大小与阅读指南"); } }
        public static string About { get { return P("About Tellelio & Nordara Software", "À propos de Tellelio & Nordara Software", "Acerca de Tellelio & Nordara Software", "Über Tellelio & Nordara Software", "关于 Tellelio & Nordara Software"); } }
        /// <summary>
        /// The tooltips repeat the keyboard and wheel shortcuts that ReadabilityInput accepts.
        /// Changing a key there leaves these texts out of date.
        /// </summary>
        public static string SmallerTip { get { return P("Make the text smaller (Ctrl+-, or Ctrl and the mouse wheel)", "Réduire le texte (Ctrl+-, ou Ctrl et la molette)", "Reducir el texto (Ctrl+-, o Ctrl y la rueda del ratón)", "Text verkleinern (Strg+-, oder Strg und Mausrad)", "缩小文字（Ctrl+-，或按住 Ctrl 滚动鼠标滚轮）"); } }
        public static string LargerTip { get { return P("Make the text larger (Ctrl++, or Ctrl and the mouse wheel)", "Agrandir le texte (Ctrl++, ou Ctrl et la molette)", "Ampliar el texto (Ctrl++, o Ctrl y la rueda del ratón)", "Text vergrößern (Strg++, oder Strg und Mausrad)", "放大文字（Ctrl++，或按住 Ctrl 滚动鼠标滚轮）"); } }
        /// <summary>
        /// The 110% here and in GuideBody equals ReadabilityPreference.Default, and GuideBody's
        /// 100% to 150% equals Minimum and Maximum. Because the numbers are written into every
        /// language's text, changing those constants means editing all five versions of each text.
        /// </summary>
        public static string ResetTip { get { return P("Back to the normal text size, 110% (Ctrl+0)", "Revenir à la taille normale, 110 % (Ctrl+0)", "Volver al tamaño normal, 110 % (Ctrl+0)", "Zurück zur normalen Größe, 110 % (Strg+0)", "恢复正常文字大小 110%（Ctrl+0）"); } }
        public static string Size { get { return P("Text size", "Taille du texte", "Tamaño del texto", "Textgröße", "文字大小"); } }
        /// <summary>
        /// The full help text, one complete version per language, in the same order as every other
        /// call to P. Like the other properties it is rebuilt on each read, so a fetch after a
        /// language change returns the new language.
        /// </summary>
        public static string GuideBody
        {
            get
            {
                // Paragraphs are separated by \r\n\r\n, the Windows line break written twice, so a
                // multi-line label or text box shows a blank line between them.
                return P(
                    "Text size\r\n\r\nThe text of the whole window can be shown between 100% and 150%. Use the − and + buttons in the menu bar, the Options menu, Ctrl++ and Ctrl+- on the keyboard, or hold Ctrl and turn the mouse wheel. Each step changes the size by 10%. Normal size (Ctrl+0) returns to 110%.\r\n\r\nThe chosen size is kept for the next start. Windows that are too large for the screen can be scrolled.\r\n\r\nText that does not fit in a list or a label can be read in full from its right-click menu, which can also copy it.",
                    "Taille du texte\r\n\r\nLe texte de toute la fenêtre peut être affiché entre 100 % et 150 %. Utilisez les boutons − et + de la barre de menus, le menu Options, Ctrl++ et Ctrl+- au clavier, ou maintenez Ctrl en tournant la molette. Chaque pas change la taille de 10 %. Taille normale (Ctrl+0) revient à 110 %.\r\n\r\nLa taille choisie est conservée au prochain démarrage. Les fenêtres trop grandes pour l’écran défilent.\r\n\r\nUn texte coupé dans une liste ou une étiquette peut être lu en entier, et copié, depuis son menu du clic droit.",
                    "Tamaño del texto\r\n\r\nEl texto de toda la ventana puede mostrarse entre el 100 % y el 150 %. Use los botones − y + de la barra de menús, el menú Opciones, Ctrl++ y Ctrl+- en el teclado, o mantenga Ctrl y gire la rueda del ratón. Cada paso cambia el tamaño un 10 %. Tamaño normal (Ctrl+0) vuelve al 110 %.\r\n\r\nEl tamaño elegido se conserva para el próximo inicio. Las ventanas demasiado grandes para la pantalla se desplazan.\r\n\r\nUn texto cortado en una lista o una etiqueta puede leerse completo, y copiarse, desde su menú del clic derecho.",
                    "Textgröße\r\n\r\nDer Text des ganzen Fensters kann zwischen 100 % und 150 % angezeigt werden. Verwenden Sie die Schaltflächen − und + in der Menüleiste, das Menü Optionen, Strg++ und Strg+- auf der Tastatur, oder halten Sie Strg und drehen Sie das Mausrad. Jeder Schritt ändert die Größe um 10 %. Normale Größe (Strg+0) kehrt zu 110 % zurück.\r\n\r\nDie gewählte Größe bleibt für den nächsten Start erhalten. Fenster, die größer als der Bildschirm sind, lassen sich scrollen.\r\n\r\nAbgeschnittener Text in einer Liste oder Beschriftung lässt sich über das Kontextmenü vollständig lesen und kopieren.",
                    "文字大小\r\n\r\n整个窗口的文字可在 100% 到 150% 之间显示。可使用菜单栏中的 − 和 + 按钮、选项菜单、键盘上的 Ctrl++ 和 Ctrl+-，或按住 Ctrl 滚动鼠标滚轮。每一步改变 10%。正常大小（Ctrl+0）恢复为 110%。\r\n\r\n所选大小会在下次启动时保留。超出屏幕的窗口可以滚动查看。\r\n\r\n列表或标签中显示不全的文字，可通过右键菜单完整查看并复制。");
            }
        }
    }
}
