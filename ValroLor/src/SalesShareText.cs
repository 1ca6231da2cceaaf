/*
 * Supplies the wording for the document-sharing dialog. Every call to L.A here passes a key
 * starting with "share." and then the same message in English, French, Spanish, German and
 * Chinese, in that order. Register makes one such call per key and keeps no state of its own. The
 * texts cover the dialog labels, the two sending routes (email draft or WhatsApp), input
 * validation messages and failure messages.
 */
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Register is the only member, and all of its work is the run of calls below.
    /// </summary>
    internal static class SalesShareText
    {
        /// <summary>
        /// Each key appears exactly once here. A new message needs one more call that keeps the
        /// English, French, Spanish, German, Chinese argument order used by every call in this
        /// method.
        /// </summary>
        internal static void Register()
        {
            L.A(
                "share.title",
                "Share document",
                "Partager le document",
                "Compartir documento",
                "Dokument teilen",
                "分享单据"
            );
            L.A(
                "share.recipient",
                "Recipient",
                "Destinataire",
                "Destinatario",
                "Empfänger",
                "收件人"
            );
            // The label asks for a country code, which matches share.badPhone further down: that
            // message rejects numbers that do not begin with + or 00.
            L.A(
                "share.phone",
                "WhatsApp number (with country code)",
                "Numéro WhatsApp (avec indicatif pays)",
                "Número de WhatsApp (con prefijo de país)",
                "WhatsApp-Nummer (mit Landesvorwahl)",
                "WhatsApp 号码（含国际区号）"
            );
            L.A(
                "share.email",
                "Email address",
                "Adresse e-mail",
                "Correo electrónico",
                "E-Mail-Adresse",
                "电子邮件地址"
            );
            // share.draft and share.chat name the two sending routes these texts describe. One is
            // an email draft with the PDF attached; the other copies the PDF and opens WhatsApp.
            L.A(
                "share.draft",
                "Open email draft with PDF",
                "Ouvrir un brouillon avec le PDF",
                "Abrir borrador con el PDF",
                "E-Mail-Entwurf mit PDF öffnen",
                "打开带 PDF 的邮件草稿"
            );
            L.A(
                "share.chat",
                "Copy PDF and open WhatsApp",
                "Copier le PDF et ouvrir WhatsApp",
                "Copiar PDF y abrir WhatsApp",
                "PDF kopieren und WhatsApp öffnen",
                "复制 PDF 并打开 WhatsApp"
            );
            // These instructions tell the user to paste the PDF or attach it from a folder, which
            // pairs with share.folder and its offer to show the saved PDF in its folder.
            L.A(
                "share.paste",
                "In WhatsApp, paste the PDF into the chat or attach it from the folder below. Review the recipient and send when ready.",
                "Dans WhatsApp, collez le PDF dans la discussion ou joignez-le depuis le dossier ci-dessous. Vérifiez le destinataire avant l’envoi.",
                "En WhatsApp, pegue el PDF en el chat o adjúntelo desde la carpeta indicada. Revise el destinatario antes de enviarlo.",
                "Fügen Sie die PDF in den Chat ein oder hängen Sie sie aus dem unten angegebenen Ordner an. Prüfen Sie den Empfänger vor dem Senden.",
                "在 WhatsApp 聊天中粘贴 PDF，或从下方文件夹添加附件。核对收件人后再发送。"
            );
            // share.link offers the current quotation approval link. share.oldLink covers the case
            // where that link has changed and a draft would open without it.
            L.A(
                "share.link",
                "Include the current quotation approval link",
                "Inclure le lien de validation du devis",
                "Incluir el enlace de aprobación del presupuesto",
                "Aktuellen Freigabelink für das Angebot einfügen",
                "附上当前报价审批链接"
            );
            L.A("share.folder", "Show PDF in folder", "Afficher le PDF dans son dossier", "Mostrar el PDF en su carpeta", "PDF im Ordner anzeigen", "在文件夹中显示 PDF");
            L.A("share.badEmail", "Enter one valid email address.", "Saisissez une adresse e-mail valide.", "Introduzca una dirección de correo válida.", "Geben Sie eine gültige E-Mail-Adresse ein.", "请输入一个有效的电子邮件地址。");
            L.A("share.badPhone", "Enter an international number beginning with + or 00.", "Saisissez un numéro international commençant par + ou 00.", "Introduzca un número internacional que empiece por + o 00.", "Geben Sie eine internationale Rufnummer mit + oder 00 ein.", "请输入以 + 或 00 开头的国际号码。");
            L.A("share.oldLink", "The approval link changed. Review the document before opening a draft without the link.", "Le lien de validation a changé. Vérifiez le document avant d’ouvrir un brouillon sans lien.", "El enlace de aprobación cambió. Revise el documento antes de abrir un borrador sin el enlace.", "Der Freigabelink hat sich geändert. Prüfen Sie das Dokument, bevor Sie einen Entwurf ohne Link öffnen.", "审批链接已更改。请先核对单据，再打开不含链接的草稿。");
            // The failure texts give the user a next step. share.renderError points at the
            // WebView2 Runtime when PDF generation fails, and share.mailFailed suggests attaching
            // the saved PDF by hand.
            L.A("share.renderError", "The PDF could not be generated. Check Microsoft Edge WebView2 Runtime, then try again.", "Le PDF n’a pas pu être créé. Vérifiez Microsoft Edge WebView2 Runtime, puis réessayez.", "No se pudo crear el PDF. Revise Microsoft Edge WebView2 Runtime e inténtelo de nuevo.", "Die PDF konnte nicht erstellt werden. Prüfen Sie die Microsoft Edge WebView2 Runtime und versuchen Sie es erneut.", "无法生成 PDF。请检查 Microsoft Edge WebView2 Runtime 后重试。");
            L.A("share.mailFailed", "Your mail app did not open the attachment draft. You can attach the saved PDF in your own mail app.", "Votre messagerie n’a pas ouvert le brouillon. Vous pouvez joindre le PDF enregistré dans votre messagerie.", "Su aplicación de correo no abrió el borrador. Puede adjuntar el PDF guardado en su aplicación de correo.", "Ihr E-Mail-Programm konnte den Entwurf nicht öffnen. Sie können die gespeicherte PDF dort anhängen.", "邮件应用未能打开附件草稿。您可以在自己的邮件应用中附上已保存的 PDF。");
            // share.generating is progress wording shown while the PDF is built, and share.closed
            // is the label for closing.
            L.A("share.generating", "Preparing PDF…", "Préparation du PDF…", "Preparando el PDF…", "PDF wird erstellt…", "正在准备 PDF…");
            L.A("share.closed", "Close", "Fermer", "Cerrar", "Schließen", "关闭");
        }
    }
}
