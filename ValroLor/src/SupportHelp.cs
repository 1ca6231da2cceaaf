/*
 * Holds the support texts and a native mail-compose call. SupportHelpText.Register passes each
 * support key with its five translations to L.A, guarded so that later calls do nothing.
 * SupportMailDraft copies one recipient and one attachment into unmanaged memory and points a
 * message structure at them. It then calls MAPISendMailW from MAPI32.dll and returns the raw
 * result for the caller to interpret. The unmanaged copies are freed only after that call returns.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
    internal static class SupportHelpText {
        /// <summary>
        /// Set on the first Register call; later calls return at once, so each key reaches L.A only
        /// once.
        /// </summary>
        private static bool registered;
        internal static void Register() {
            if (registered) return;
            registered = true;
            // Each row gives a key, then five texts in one fixed order: English, French, Spanish,
            // German, Chinese; new rows should keep that order.
            L.A("support.contact", "Contact support", "Contacter l’assistance", "Contactar con soporte", "Support kontaktieren", "联系支持团队");
            L.A("support.report", "Report a bug", "Signaler un problème", "Informar de un error", "Fehler melden", "报告问题");
            L.A("support.tour", "Watch the product tour", "Voir la visite vidéo", "Ver el recorrido en vídeo", "Videorundgang ansehen", "观看产品演示");
            L.A("support.illustrated", "Illustrated Windows guide", "Guide illustré pour Windows", "Guía ilustrada de Windows", "Illustriertes Windows-Handbuch", "Windows 图解指南");
            L.A("support.chooseImage", "Choose a screenshot…", "Choisir une capture d’écran…", "Elegir una captura…", "Screenshot auswählen…", "选择截图…");
            L.A("support.images", "PNG and JPEG images", "Images PNG et JPEG", "Imágenes PNG y JPEG", "PNG- und JPEG-Bilder", "PNG 和 JPEG 图片");
            // The dialog passes one argument with this key and with support.intro, which the {0}
            // in each translation stands for, so every language needs it.
            L.A("support.crashIntro", "The app recorded an error. Open an email draft to {0} if you want to share the technical details below. You can review and send it in your email app.", "Le logiciel a enregistré une erreur. Pour partager les détails techniques ci-dessous avec {0}, ouvrez un brouillon. Vous pourrez le relire et l’envoyer dans votre messagerie.", "El programa ha registrado un error. Para compartir estos datos técnicos con {0}, abra un borrador. Podrá revisarlo y enviarlo desde su correo.", "Die Anwendung hat einen Fehler erfasst. Wenn Sie die technischen Angaben unten mit {0} teilen möchten, öffnen Sie einen E-Mail-Entwurf. Sie können ihn in Ihrem E-Mail-Programm prüfen und senden.", "软件记录了一个错误。如需向 {0} 分享以下技术信息，请打开邮件草稿，然后在邮件应用中检查并发送。");
            L.A("support.intro", "Your email app will open a draft to {0}. Describe the problem there and review the message before sending.", "Votre messagerie ouvrira un brouillon pour {0}. Décrivez le problème et relisez le message avant de l’envoyer.", "Su aplicación de correo abrirá un borrador para {0}. Describa el problema y revise el mensaje antes de enviarlo.", "Ihr E-Mail-Programm öffnet einen Entwurf an {0}. Beschreiben Sie das Problem und prüfen Sie die Nachricht vor dem Versand.", "邮件应用将打开一封发给 {0} 的草稿。请在草稿中描述问题，并在发送前检查邮件内容。");
            L.A("support.removeImage", "Remove screenshot", "Retirer la capture", "Quitar captura", "Screenshot entfernen", "移除截图");
            L.A("support.viewLog", "Open local error log", "Ouvrir le journal d’erreurs local", "Abrir el registro de errores local", "Lokales Fehlerprotokoll öffnen", "打开本机错误日志");
            L.A("support.cancel", "Cancel", "Annuler", "Cancelar", "Abbrechen", "取消");
            L.A("support.openDraft", "Open email draft", "Ouvrir le brouillon", "Abrir borrador", "E-Mail-Entwurf öffnen", "打开邮件草稿");
            L.A("support.noImage", "No screenshot selected", "Aucune capture sélectionnée", "Ninguna captura seleccionada", "Kein Screenshot ausgewählt", "尚未选择截图");
            L.A("support.invalidImage", "Choose an existing PNG or JPEG file.", "Choisissez un fichier PNG ou JPEG existant.", "Elija un archivo PNG o JPEG que exista.", "Wählen Sie eine vorhandene PNG- oder JPEG-Datei.", "请选择已有的 PNG 或 JPEG 文件。");
            L.A("support.noLog", "There is no local error log yet.", "Aucun journal d’erreurs local pour le moment.", "Todavía no hay un registro de errores local.", "Es gibt noch kein lokales Fehlerprotokoll.", "尚无本机错误日志。");
            // Shown when opening the log, a mailto link or the draft throws.
            L.A("support.openFailed", "Windows could not open the selected application. You can use Contact support in the Help menu.", "Windows n’a pas pu ouvrir l’application sélectionnée. Vous pouvez contacter l’assistance depuis le menu Aide.", "Windows no pudo abrir la aplicación seleccionada. Puede usar Contactar con soporte en el menú Ayuda.", "Windows konnte die gewählte Anwendung nicht öffnen. Sie können im Hilfemenü den Support kontaktieren.", "Windows 无法打开所选应用。您可以通过帮助菜单联系支持团队。");
            // Becomes the draft body when there is no crash summary; the doubled \r\n leaves a
            // blank line between the two questions.
            L.A("support.template", "What were you doing when the problem occurred?\r\n\r\nWhat happened on screen?", "Que faisiez-vous lorsque le problème est survenu ?\r\n\r\nQu’avez-vous vu à l’écran ?", "¿Qué estaba haciendo cuando se produjo el problema?\r\n\r\n¿Qué ocurrió en la pantalla?", "Was haben Sie getan, als das Problem auftrat?\r\n\r\nWas war auf dem Bildschirm zu sehen?", "问题发生时您在做什么？\r\n\r\n屏幕上显示了什么？");
            // Shown after an attachment attempt fails, followed by the screenshot's file name;
            // support.plainDraft then replaces the button text.
            L.A("support.manual", "Your mail app could not add this screenshot. Open a plain draft and attach the file yourself.", "Votre messagerie n’a pas pu joindre cette capture. Ouvrez un brouillon simple et joignez le fichier vous-même.", "Su aplicación de correo no pudo adjuntar la captura. Abra un borrador sin adjunto y añada el archivo manualmente.", "Ihr E-Mail-Programm konnte den Screenshot nicht anhängen. Öffnen Sie einen Entwurf ohne Anlage und fügen Sie die Datei selbst hinzu.", "邮件应用无法添加这张截图。请先打开普通草稿，再自行添加文件。");
            L.A("support.plainDraft", "Open plain draft", "Ouvrir sans pièce jointe", "Abrir sin adjunto", "Entwurf ohne Anlage öffnen", "打开普通草稿");
        }

    }

    internal static class SupportMailDraft {
        /// <summary>
        /// Always addresses the fixed support address and hands the native result code back
        /// unchanged.
        /// </summary>
        internal static uint WithScreenshot(IntPtr parent, string subject, string body, string file) {
            return WithAttachment(parent, "support@helpdesk.example", subject, body, file);
        }
        internal static uint WithAttachment(IntPtr parent, string address, string subject, string body, string file) {
            // The address gets an SMTP: prefix, while the display name is the bare address.
            var recipient = new Recipient { RecipientClass = 1, Name = address, Address = "SMTP:" + address };
            // Position is passed as given; the attachment name is the file name without its
            // folder.
            var attachment = new Attachment { Position = uint.MaxValue, Path = file, Name = Path.GetFileName(file) };
            // Both copies must stay allocated until Compose returns, since the message holds only
            // their pointers; the using blocks free them afterwards.
            using (var target = new NativeValue<Recipient>(recipient))
            using (var source = new NativeValue<Attachment>(attachment)) {
                var message = new Message { Subject = subject, Body = body, RecipientCount = 1, Recipients = target.Pointer, FileCount = 1, Files = source.Pointer };
                // No session handle is passed, the flags value 9 is used as given, and parent is
                // the caller's window handle.
                return Compose(IntPtr.Zero, parent, ref message, 9, 0);
            }
        }

        /// <summary>
        /// ExactSpelling binds only the wide-character entry point, which matches the Unicode
        /// string marshalling of the structures.
        /// </summary>
        [DllImport("MAPI32.dll", EntryPoint = "MAPISendMailW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint Compose(IntPtr session, IntPtr parent, ref Message message, uint flags, uint reserved);

        /// <summary>
        /// Marshalled sequentially, so field order and types must mirror the native message layout;
        /// with CharSet.Unicode the strings go out as UTF-16 pointers, and Type, Date and
        /// Conversation stay null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Message { internal uint Reserved; internal string Subject; internal string Body; internal string Type; internal string Date; internal string Conversation; internal uint Flags; internal IntPtr Origin; internal uint RecipientCount; internal IntPtr Recipients; internal uint FileCount; internal IntPtr Files; }
        /// <summary>
        /// Only the class, name and address of the single recipient are filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Recipient { internal uint Reserved; internal uint RecipientClass; internal string Name; internal string Address; internal uint EntrySize; internal IntPtr Entry; }
        /// <summary>
        /// Flags and Type stay zero, so only position, path and name are supplied.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Attachment { internal uint Reserved; internal uint Flags; internal uint Position; internal string Path; internal string Name; internal IntPtr Type; }
        /// <summary>
        /// Owns one marshalled copy of a struct in unmanaged memory for the span of a using block.
        /// </summary>
        private sealed class NativeValue<T> : IDisposable where T : struct {
            internal readonly IntPtr Pointer;
            internal NativeValue(T value) {
                // Allocates exactly the marshalled size of T; StructureToPtr gets false for
                // fDeleteOld because the new block holds nothing to free yet.
                Pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
                // If marshalling throws, the block is freed before the exception is rethrown.
                try { Marshal.StructureToPtr(value, Pointer, false); }
                catch { Marshal.FreeHGlobal(Pointer); throw; }
            }
            /// <summary>
            /// DestroyStructure frees the strings marshalled into the block before the block itself
            /// is released.
            /// </summary>
            public void Dispose() { Marshal.DestroyStructure(Pointer, typeof(T)); Marshal.FreeHGlobal(Pointer);}
        }
    }
}
