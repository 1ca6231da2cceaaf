/*
 * Implements optional local employee sign-in for the main window and the dialogs that manage those
 * profiles. InitialiseEmployeeAccess configures the shared EmployeeAccess state at startup and,
 * when the window is first shown, demands a sign-in. If that sign-in is cancelled or access could
 * not load, it closes the window. EmployeeDialog is the one form builder that every sign-in,
 * bootstrap, add, role and password action goes through. It runs each save delegate on a
 * background worker and shows any exception it throws as an inline message. ShowEmployeeManagement
 * lists profiles and wires each button to a store call that checks permissions. When the current
 * session ends, the window closes and the user must sign in again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Maps a fixed English key to its text in five languages via PlanText. Any key not listed
        /// is returned unchanged, so it shows as its English key. The keys are also the dictionary
        /// keys EmployeeDialog hands to save delegates, so renaming a case here changes only the
        /// caption, never the lookup. The "Admin" key displays as "Administrator".
        /// </summary>
        private static string EmployeeLabel(string text)
        {
            switch (text)
            {
                case "Login": return PlanText("Login", "Identifiant", "Usuario", "Benutzername", "登录名");
                case "Name": return PlanText("Name", "Nom", "Nombre", "Name", "姓名");
                case "Role": return PlanText("Role", "Rôle", "Rol", "Rolle", "角色");
                case "Password": return PlanText("Password", "Mot de passe", "Contraseña", "Passwort", "密码");
                case "Confirm password": return PlanText("Confirm password", "Confirmer le mot de passe", "Confirmar contraseña", "Passwort bestätigen", "确认密码");
                case "Current password": return PlanText("Current password", "Mot de passe actuel", "Contraseña actual", "Aktuelles Passwort", "当前密码");
                case "Admin": return PlanText("Administrator", "Administrateur", "Administrador", "Administrator", "管理员");
                case "Manager": return PlanText("Manager", "Responsable", "Responsable", "Leitung", "经理");
                case "Operator": return PlanText("Operator", "Opérateur", "Operador", "Bearbeitung", "操作员");
                case "Viewer": return PlanText("Viewer", "Consultation", "Consulta", "Lesezugriff", "查看者");
                case "Employee sign-in": return PlanText("Employee sign-in", "Connexion employé", "Acceso de empleado", "Mitarbeiteranmeldung", "员工登录");
                case "Enable local employee profiles": return PlanText("Enable local employee profiles", "Activer les profils locaux", "Activar perfiles locales", "Lokale Mitarbeiterprofile aktivieren", "启用本地员工配置");
                case "Local employee profiles": return PlanText("Local employee profiles", "Profils employés locaux", "Perfiles de empleados locales", "Lokale Mitarbeiterprofile", "本地员工配置");
                case "Add local employee": return PlanText("Add local employee", "Ajouter un employé local", "Añadir empleado local", "Lokalen Mitarbeiter hinzufügen", "添加本地员工");
                case "Change local role": return PlanText("Change local role", "Modifier le rôle local", "Cambiar rol local", "Lokale Rolle ändern", "更改本地角色");
                case "Reset employee password": return PlanText("Reset employee password", "Réinitialiser le mot de passe", "Restablecer contraseña", "Mitarbeiterpasswort zurücksetzen", "重置员工密码");
                case "Change my password": return PlanText("Change my password", "Modifier mon mot de passe", "Cambiar mi contraseña", "Mein Passwort ändern", "更改我的密码");
                case "Local employee access log": return PlanText("Local employee access log", "Journal des accès locaux", "Registro de accesos locales", "Lokales Zugriffsprotokoll", "本地员工访问日志");
                case "Add profile": return PlanText("Add profile", "Ajouter un profil", "Añadir perfil", "Profil hinzufügen", "添加配置");
                case "Activate / deactivate": return PlanText("Activate / deactivate", "Activer / désactiver", "Activar / desactivar", "Aktivieren / deaktivieren", "启用／停用");
                case "Change role": return PlanText("Change role", "Modifier le rôle", "Cambiar rol", "Rolle ändern", "更改角色");
                case "Reset password": return PlanText("Reset password", "Réinitialiser le mot de passe", "Restablecer contraseña", "Passwort zurücksetzen", "重置密码");
                case "My password": return PlanText("My password", "Mon mot de passe", "Mi contraseña", "Mein Passwort", "我的密码");
                case "Business permissions": return PlanText("Business permissions", "Autorisations Business", "Permisos Business", "Business-Berechtigungen", "Business 权限");
                case "Local access log": return PlanText("Local access log", "Journal des accès", "Registro de accesos", "Zugriffsprotokoll", "本地访问日志");
                case "Sign out / switch": return PlanText("Sign out / switch", "Déconnexion / changer", "Salir / cambiar usuario", "Abmelden / wechseln", "退出／切换");
                case "Close": return PlanText("Close", "Fermer", "Cerrar", "Schließen", "关闭");
                default: return text;
            }
        }

        /// <summary>
        /// Must run before the form is shown, because it hooks the Shown event that forces the
        /// first sign-in.
        /// </summary>
        private void InitialiseEmployeeAccess()
        {
            try
            {
                // The user limit is passed as a callback rather than a number, so the store reads
                // the plan lease each time it asks. An inactive plan or a missing lease yields 0.
                // Profiles are configurable only when the inventory loaded and is not read-only.
                EmployeeAccess.Configure(new EmployeeStore(ims.Folder, () =>
                {
                    PlanLease current = PlanAccess.Current;
                    return PlanAccess.IsActive && current != null ? current.MaxUsers : 0;
                }, ims.Loaded && !ims.ReadOnly, null));
            }
            catch (Exception ex)
            {
                // The message is kept in employeeLoadProblem so that both the Shown handler and
                // ShowEmployeeManagement refuse to continue. FailClosed is called with the same
                // text.
                employeeLoadProblem = "Local employee access could not be loaded. " + ex.Message;
                EmployeeAccess.FailClosed(employeeLoadProblem);
            }
            Shown += delegate
            {
                // A load failure closes the main window as soon as it appears, so no inventory
                // work happens without employee access being known.
                if (employeeLoadProblem != null)
                {
                    Warn(employeeLoadProblem);
                    Close();
                    return;
                }
                // Sign-in is demanded only when profiles are enabled and nobody is signed in yet.
                // Cancelling the sign-in closes the application, and the catalogue download runs
                // only after a successful sign-in or when profiles are off.
                if (EmployeeAccess.Enabled && EmployeeAccess.Current == null && !AuthenticateEmployee())
                {
                    Close();
                    return;
                }
                CatalogueDownload.AfterEmployeeSignIn(this);
            };
        }

        /// <summary>
        /// Returns true only when EmployeeAccess.Authenticate completed without throwing. A wrong
        /// login or password throws, which EmployeeDialog shows as a message while the dialog stays
        /// open. Passing required as true hides the window control box and relabels the buttons as
        /// sign in and exit.
        /// </summary>
        private bool AuthenticateEmployee()
        {
            string title = "Employee sign-in";
            string note = PlanText(
                "Sign in with your local employee login and password. Subscription verification remains separate.",
                "Connectez-vous avec votre identifiant local et votre mot de passe. La vérification de l'abonnement reste distincte.",
                "Acceda con su usuario y contraseña locales. La verificación de la suscripción es independiente.",
                "Mit lokalem Benutzernamen und Passwort anmelden. Das Abonnement wird separat geprüft.",
                "使用本地员工登录名和密码登录。订阅验证单独进行。");
            string[] fields = new[] { "Login", "Password" };
            return EmployeeDialog(title, note, fields, delegate (Dictionary<string, string> values)
            {
                EmployeeAccess.Authenticate(values["Login"], values["Password"]);
            }, true);
        }

        /// <summary>
        /// Builds a modal form with one input per field name and returns true only if save finished
        /// without an exception. Field names decide the control type: "Role" becomes a role list,
        /// while any name containing "password" (ignoring case) becomes a masked box. The values
        /// dictionary given to save uses the same names as keys.
        /// </summary>
        private bool EmployeeDialog(string title, string note, string[] fields, Action<Dictionary<string, string>> save, bool required = false)
        {
            // The height grows by 45 per field. With two fields the form is 300 pixels high, and
            // the buttons sit at top+53 = 223, since top ends at 84 + 2×43 = 170.
            using (Form form = new Form
            {
                Text = EmployeeLabel(title),
                Icon = Icon,
                Width = 640,
                Height = 210 + fields.Length * 45,
                Font = Font,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ControlBox = !required
            })
            {
                // Ordinal keys match the exact field names that the save delegates look up, such
                // as values["Password"].
                Dictionary<string, Control> inputs = new Dictionary<string, Control>(StringComparer.Ordinal);
                // Set while the worker runs and read by the FormClosing handler, so the dialog
                // cannot close mid-save.
                bool busy = false;
                Label first = new Label { Left = 18, Top = 14, Width = 590, Height = 64, Text = note };
                form.Controls.Add(first);
                int top = 84;
                foreach (string field in fields)
                {
                    form.Controls.Add(new Label { Left = 18, Top = top + 5, Width = 180, Height = 24, Text = EmployeeLabel(field) });
                    Control input;
                    if (field == "Role")
                    {
                        ComboBox roles = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                        // Each item carries the raw role value for the store and the translated
                        // label for display.
                        foreach (string role in EmployeeStore.Roles)
                        {
                            roles.Items.Add(new EmployeeRoleOption(role, EmployeeLabel(role)));
                        }
                        // Preselects the third entry of EmployeeStore.Roles. That list therefore
                        // needs at least three entries, or setting the index throws.
                        roles.SelectedIndex = 2;
                        input = roles;
                    }
                    else
                    {
                        // Password fields allow 256 characters, "Name" allows 80 and every other
                        // text field allows 64. The "password" test is a substring match, so
                        // "Confirm password" and "Current password" are masked too.
                        input = new TextBox
                        {
                            UseSystemPasswordChar = field.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0,
                            MaxLength = field.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ? 256 : field == "Name" ? 80 : 64
                        };
                    }
                    input.SetBounds(205, top, 396, 28);
                    inputs.Add(field, input);
                    form.Controls.Add(input);
                    top += 43;
                }
                // The status label starts red for validation errors. It turns navy while saving
                // and goes back to red on failure.
                Label status = TextAccessController.Content(new Label { Left = 18, Top = top + 3, Width = 590, Height = 45, ForeColor = Color.Firebrick });
                Button submit = new Button { Left = 205, Top = top + 53, Width = 190, Height = 25, Text = required ? PlanText("Sign in", "Connexion", "Acceder", "Anmelden", "登录") : PlanText("Save", "Enregistrer", "Guardar", "Speichern", "保存") };
                Button cancel = new Button { Left = 409, Top = top + 53, Width = 192, Height = 25, Text = required ? PlanText("Exit software", "Quitter le logiciel", "Salir del programa", "Programm beenden", "退出软件") : PlanText("Cancel", "Annuler", "Cancelar", "Abbrechen", "取消"), DialogResult = DialogResult.Cancel };
                form.Controls.AddRange(new Control[] { status, submit, cancel });
                form.AcceptButton = submit;
                form.CancelButton = cancel;
                // Cancelling the close while busy covers the Escape key and the title-bar close,
                // which are not stopped by disabling the buttons.
                form.FormClosing += delegate (object sender, FormClosingEventArgs args)
                {
                    if (busy)
                    {
                        args.Cancel = true;
                    }
                };
                submit.Click += delegate
                {
                    // A Role combo contributes its option's raw value; every other control
                    // contributes its Text. A role combo with no selection would fail here, but
                    // SelectedIndex is always set above.
                    Dictionary<string, string> values = inputs.ToDictionary(p => p.Key, p => p.Key == "Role" ? ((EmployeeRoleOption)((ComboBox)p.Value).SelectedItem).Value : p.Value.Text, StringComparer.Ordinal);
                    // The match check runs only when a "Confirm password" field exists, and it
                    // also assumes a "Password" field. A mismatch is reported at once and nothing
                    // is saved.
                    if (values.ContainsKey("Confirm password") && values["Password"] != values["Confirm password"])
                    {
                        status.Text = PlanText("The passwords do not match.", "Les mots de passe ne correspondent pas.", "Las contraseñas no coinciden.", "Die Passwörter stimmen nicht überein.", "两次密码不一致。");
                        return;
                    }
                    busy = true;
                    // Everything is disabled before the worker starts, so a second click or an
                    // edit cannot change the values already captured.
                    submit.Enabled = cancel.Enabled = false;
                    foreach (Control input in inputs.Values)
                    {
                        input.Enabled = false;
                    }
                    status.ForeColor = Color.Navy;
                    status.Text = PlanText("Verifying and saving…", "Vérification et enregistrement…", "Verificando y guardando…", "Prüfen und speichern…", "正在验证并保存……");
                    BackgroundWorker worker = new BackgroundWorker();
                    // save runs off the UI thread. Any exception it throws, such as a wrong
                    // password or a permission refusal, arrives in args.Error instead of crashing
                    // the form.
                    worker.DoWork += delegate { save(values); };
                    // Runs back on the UI thread, so touching controls here is allowed. busy is
                    // cleared first so the Close call below is not cancelled by the FormClosing
                    // handler.
                    worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs args)
                    {
                        worker.Dispose();
                        busy = false;
                        // Guards against the dialog having been disposed before the worker
                        // finished.
                        if (form.IsDisposed)
                        {
                            return;
                        }
                        if (args.Error == null)
                        {
                            // Password boxes are cleared before closing, so the typed secrets do
                            // not stay in the control text.
                            foreach (KeyValuePair<string, Control> input in inputs)
                            {
                                if (input.Key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    input.Value.Text = "";
                                }
                            }
                            form.DialogResult = DialogResult.OK;
                            form.Close();
                            return;
                        }
                        // On failure the dialog stays open with the exception's message and all
                        // inputs re-enabled, so the user can correct them and submit again.
                        status.ForeColor = Color.Firebrick;
                        status.Text = args.Error.Message;
                        submit.Enabled = cancel.Enabled = true;
                        foreach (Control input in inputs.Values)
                        {
                            input.Enabled = true;
                        }
                    };
                    worker.RunWorkerAsync();
                };
                // Cancel, Escape or the exit button return false. Only the success path sets
                // DialogResult.OK.
                return form.ShowDialog(this) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Opens the profile manager. If profiles are off, it first offers to create the first
        /// administrator, and it makes sure someone is signed in before showing the list.
        /// </summary>
        private void ShowEmployeeManagement()
        {
            // Without a loaded store there is nothing to manage, so the method warns and stops.
            if (employeeLoadProblem != null || EmployeeAccess.Store == null)
            {
                Warn(employeeLoadProblem ?? "The local employee database is unavailable.");
                return;
            }
            if (!EmployeeAccess.Enabled)
            {
                // Enabling profiles needs a writable store. A read-only or unloaded inventory only
                // gets a warning.
                if (!EmployeeAccess.Store.CanConfigure)
                {
                    Warn("Enable local employee profiles from the writable inventory installation.");
                    return;
                }
                string title = "Enable local employee profiles";
                string note = PlanText(
                    "Optional local password access. Create the first administrator and keep the password securely. These are local profiles, not cloud seats; only one application can edit this inventory at a time.",
                    "Accès local facultatif par mot de passe. Créez le premier administrateur et conservez son mot de passe. Ces profils ne sont pas des accès cloud ; une seule application modifie ce stock à la fois.",
                    "Acceso local opcional con contraseña. Cree el primer administrador y conserve su contraseña. Son perfiles locales, no puestos en la nube; solo una aplicación puede modificar el inventario a la vez.",
                    "Optionaler lokaler Passwortschutz. Ersten Administrator anlegen und Passwort sicher aufbewahren. Lokale Profile, keine Cloud-Zugänge; jeweils nur eine Anwendung kann den Bestand bearbeiten.",
                    "可选的本地密码访问。创建首个管理员并妥善保管密码。这些是本地配置，不是云端席位；同一时间只有一个应用能编辑库存。");
                string[] fields = new[] { "Login", "Name", "Password", "Confirm password" };
                // Bootstrap creates the first administrator. If the dialog is cancelled, profiles
                // remain off and the manager is not shown.
                if (!EmployeeDialog(title, note, fields, delegate (Dictionary<string, string> values)
                {
                    EmployeeAccess.Bootstrap(values["Login"], values["Name"], values["Password"]);
                })) return;
            }
            // Reached both after a bootstrap and when profiles were already on. A cancelled
            // sign-in here closes the main window, as at startup.
            if (EmployeeAccess.Current == null && !AuthenticateEmployee())
            {
                Close();
                return;
            }

            // Declared outside the using block, and assigned below once the controls it refreshes
            // exist.
            Action refreshTranslations = null;
            using (Form form = new Form { Text = EmployeeLabel("Local employee profiles"), Icon = Icon, Width = 920, Height = 610, MinimumSize = new Size(840, 520), StartPosition = FormStartPosition.CenterParent, Font = Font })
            {
                Label heading = new Label { Dock = DockStyle.Top, Height = 70, Padding = new Padding(12, 10, 12, 0) };
                ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
                list.Columns.Add(EmployeeLabel("Login"), 160);
                list.Columns.Add(EmployeeLabel("Name"), 260);
                list.Columns.Add(EmployeeLabel("Role"), 130);
                list.Columns.Add(PlanText("Active", "Actif", "Activo", "Aktiv", "启用"), 80);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 105, Padding = new Padding(8), WrapContents = true };
                // Returns the profile tagged on the single selected row, or null. Actions that
                // need a target do nothing when no row is selected.
                Func<EmployeeProfile> picked = delegate
                {
                    return list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag as EmployeeProfile : null;
                };
                // Rebuilds the heading and rows from the store. It reads EmployeeAccess.Current
                // without a null check, so callers must close the form instead of calling refresh
                // once the session is gone. Users without "employees.manage" see only their own
                // row, always shown as active.
                Action refresh = delegate
                {
                    EmployeeProfile current = EmployeeAccess.Current;
                    bool manage = EmployeeAccess.Has("employees.manage");
                    list.Items.Clear();
                    // A store limit of int.MaxValue is shown as "unlimited"; any other value is
                    // printed as a number.
                    string allowance = EmployeeAccess.Store.UserLimit == int.MaxValue ? PlanText("unlimited", "illimité", "sin límite", "unbegrenzt", "不限") : EmployeeAccess.Store.UserLimit.ToString();
                    heading.Text = string.Format(PlanText("Signed in: {0} ({1}). Allowance: {2} active local profiles.\r\nLocal installation access only. This feature provides neither cloud seats nor simultaneous inventory editing.", "Connecté : {0} ({1}). Limite : {2} profils locaux actifs.\r\nAccès local uniquement, sans gestion des accès cloud ni modification simultanée du stock.", "Sesión: {0} ({1}). Límite: {2} perfiles locales activos.\r\nAcceso local; no incluye puestos en la nube ni edición simultánea del inventario.", "Angemeldet: {0} ({1}). Limit: {2} aktive lokale Profile.\r\nNur lokaler Zugriff, keine Cloud-Zugänge oder gleichzeitige Bestandsbearbeitung.", "登录：{0}（{1}）。上限：{2} 个启用的本地配置。\r\n仅限本地访问，不提供云端席位或库存同时编辑。"),
                        current.DisplayName, EmployeeLabel(current.Role), allowance);
                    string yes = PlanText("Yes", "Oui", "Sí", "Ja", "是"), no = PlanText("No", "Non", "No", "Nein", "否");
                    if (manage)
                    {
                        foreach (EmployeeProfile profile in EmployeeAccess.Store.Profiles(EmployeeAccess.ActiveSession))
                        {
                            ListViewItem item = new ListViewItem(new[] { profile.Login, profile.DisplayName, EmployeeLabel(profile.Role), profile.Active ? yes : no }) { Tag = profile };
                            list.Items.Add(item);
                        }
                    }
                    else
                    {
                        ListViewItem item = new ListViewItem(new[] { current.Login, current.DisplayName, EmployeeLabel(current.Role), yes }) { Tag = current };
                        list.Items.Add(item);
                    }
                };
                // Every button goes through here. After the action, a session that has ended (for
                // example by logging out or changing one's own role) closes the window instead of
                // refreshing it. Exceptions such as a Require refusal are shown with Warn and
                // leave the list as it was.
                Action<Action> run = delegate (Action action)
                {
                    try { action(); if (EmployeeAccess.Current == null) { form.Close(); return; } refresh(); }
                    catch (Exception ex) { Warn(ex.Message); }
                };
                // Creates an auto-sized button in the bottom panel, translated through
                // EmployeeLabel and routed through run.
                Action<string, Action> Add = delegate (string text, Action action)
                {
                    Button button = new Button { Text = EmployeeLabel(text), AutoSize = true, Height = 25, Margin = new Padding(3) };
                    button.Click += delegate { run(action); };
                    buttons.Controls.Add(button);
                };
                Add("Add profile", delegate
                {
                    // Each manage action calls Require first, so a user without the permission
                    // gets a warning even though the button is visible.
                    EmployeeAccess.Require("employees.manage");
                    string title = "Add local employee";
                    string note = PlanText("Each employee signs in with their own password. Inactive profiles do not use the active profile allowance.", "Chaque employé utilise son propre mot de passe. Les profils inactifs ne comptent pas dans la limite.", "Cada empleado accede con su contraseña. Los perfiles inactivos no cuentan para el límite.", "Jeder Mitarbeiter verwendet ein eigenes Passwort. Inaktive Profile zählen nicht zum Limit.", "每位员工使用自己的密码登录。停用配置不占用启用配置名额。");
                    string[] fields = new[] { "Login", "Name", "Role", "Password", "Confirm password" };
                    // The dialog result is ignored. Success and cancel both lead back through run
                    // to a refresh.
                    EmployeeDialog(title, note, fields, delegate (Dictionary<string, string> values)
                    {
                        EmployeeAccess.Store.Add(EmployeeAccess.ActiveSession, values["Login"], values["Name"], values["Role"], values["Password"]);
                    });
                });
                Add("Activate / deactivate", delegate
                {
                    EmployeeAccess.Require("employees.manage");
                    EmployeeProfile profile = picked();
                    // Toggles the selected profile's current state. The note in the add dialog
                    // says inactive profiles do not count toward the allowance.
                    if (profile != null) EmployeeAccess.Store.SetActive(EmployeeAccess.ActiveSession, profile.Id, !profile.Active);
                });
                Add("Change role", delegate
                {
                    EmployeeAccess.Require("employees.manage");
                    EmployeeProfile profile = picked();
                    if (profile != null)
                    {
                        string title = "Change local role";
                        string note = PlanText("Changing a role ends previous sessions. Keep at least one active administrator.", "La modification du rôle ferme les sessions précédentes. Conservez au moins un administrateur actif.", "Cambiar el rol finaliza las sesiones anteriores. Mantenga al menos un administrador activo.", "Ein Rollenwechsel beendet bestehende Sitzungen. Mindestens ein Administrator muss aktiv bleiben.", "更改角色会结束已有会话。必须保留至少一个启用的管理员。");
                        // The single "Role" field reuses the role list, again preselected to its
                        // third entry rather than the profile's current role.
                        EmployeeDialog(title, note, new[] { "Role" }, delegate (Dictionary<string, string> values)
                        {
                            EmployeeAccess.Store.SetRole(EmployeeAccess.ActiveSession, profile.Id, values["Role"]);
                        });
                    }
                });
                Add("Reset password", delegate
                {
                    EmployeeAccess.Require("employees.manage");
                    EmployeeProfile profile = picked();
                    if (profile != null)
                    {
                        string title = "Reset employee password";
                        string note = PlanText("Only a local administrator can reset another employee's password. Previous sessions will end.", "Seul un administrateur local peut réinitialiser le mot de passe d'un autre employé. Les sessions précédentes seront fermées.", "Solo un administrador local puede restablecer la contraseña de otro empleado. Se cerrarán sus sesiones anteriores.", "Nur ein lokaler Administrator kann fremde Passwörter zurücksetzen. Bestehende Sitzungen werden beendet.", "只有本地管理员能重置其他员工的密码。已有会话将结束。");
                        EmployeeDialog(title, note, new[] { "Password", "Confirm password" }, delegate (Dictionary<string, string> values)
                        {
                            EmployeeAccess.Store.ResetPassword(EmployeeAccess.ActiveSession, profile.Id, values["Password"]);
                        });
                    }
                });
                // Needs no "employees.manage" permission. ChangePassword works on the signed-in
                // employee, who must give the current password.
                Add("My password", delegate
                {
                    string title = "Change my password";
                    string note = PlanText("Enter your current password and choose a new password of at least 12 characters.", "Saisissez votre mot de passe actuel et choisissez un nouveau mot de passe d'au moins 12 caractères.", "Introduzca su contraseña actual y una nueva de al menos 12 caracteres.", "Aktuelles Passwort eingeben und ein neues mit mindestens 12 Zeichen wählen.", "输入当前密码，并设置至少 12 个字符的新密码。");
                    EmployeeDialog(title, note, new[] { "Current password", "Password", "Confirm password" }, delegate (Dictionary<string, string> values)
                    {
                        EmployeeAccess.ChangePassword(values["Current password"], values["Password"]);
                    });
                });
                Add("Business permissions", delegate
                {
                    EmployeeAccess.Require("employees.manage");
                    EmployeeProfile profile = picked();
                    // The manager window is passed as the owner so the permissions dialog opens
                    // over it.
                    if (profile != null) ShowEmployeePermissions(profile, form);
                });
                Add("Local access log", delegate
                {
                    EmployeeAccess.Require("employees.manage");
                    using (Form audit = new Form { Text = EmployeeLabel("Local employee access log"), Icon = Icon, Width = 950, Height = 550, StartPosition = FormStartPosition.CenterParent })
                    {
                        TextBox text = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false };
                        // Each audit record's fields are joined with "  |  ", one record per line.
                        // The box is read-only with word wrap off, so long lines scroll sideways.
                        text.Text = string.Join("\r\n", EmployeeAccess.Store.Audit(EmployeeAccess.ActiveSession).Select(r => string.Join("  |  ", r)).ToArray());
                        audit.Controls.Add(text);
                        audit.ShowDialog(form);
                    }
                });
                // Ending the session here leads to the sign-in check after the window closes,
                // which is how users switch.
                Add("Sign out / switch", delegate { EmployeeAccess.Logout(); form.Close(); });
                Add("Close", delegate { form.Close(); });
                // WinForms docks the last-added controls first, so the buttons panel and the
                // heading take their edges before the Fill list. The list is added first so it
                // fills the space that remains.
                form.Controls.Add(list);
                form.Controls.Add(heading);
                form.Controls.Add(buttons);
                PlanFeatureNotice permissionNotice = MountPlanNotice(form, "permissions");
                // Handed to ObservePlanDialog for this window. It re-checks the plan notice and
                // either closes the form when nobody is signed in or rebuilds the list.
                refreshTranslations = delegate
                {
                    permissionNotice.RefreshAccess();
                    if (EmployeeAccess.Current == null) form.Close();
                    else refresh();
                };
                ObservePlanDialog(form, refreshTranslations);
                // Fills the list before the window is shown, so it never appears empty.
                refresh();
                Quiet.Place(form, this);
                form.ShowDialog(this);
            }
            // After the manager closes, a session that was ended (sign out, or a role or password
            // change) forces a new sign-in. Cancelling it closes the main window.
            if (EmployeeAccess.Enabled && EmployeeAccess.Current == null && !AuthenticateEmployee())
            {
                Close();
            }
        }
    }
}
