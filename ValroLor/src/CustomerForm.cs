/*
 * A modal dialog that creates or edits one customer. Five visible text boxes take the name,
 * address, phone, email and activity, and four boxes that are never shown carry the Nif, Nis, Rc
 * and Ai values. The country list and the registration button feed a separate registration editor.
 * Its result is kept in the registration string and copied back into those four boxes. Access
 * checks decide which controls are enabled and run again whenever PlanAccess or EmployeeAccess
 * raise Changed. Save builds an ImsCustomer from the controls, hands it to the ErpStore, and
 * closes the dialog with OK only if that call does not throw.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
	internal class CustomerForm : Form
	{
		private readonly ErpStore erp;
		private readonly ImsCustomer old;
		private readonly TextBox[] boxes;
		private readonly CheckBox pro;
		private readonly Label err;
		private readonly ComboBox country;
		private readonly Button registrationButton;
		public ImsCustomer Result;
		public bool Changed;
		/// <summary>
		/// A stored country always wins. A customer with no country but any of the four identifiers
		/// filled is read as "DZ", and a null customer or one with none of these gives "". Example:
		/// Country "" with Nif "123" gives "DZ".
		/// </summary>
		internal static string RegistrationCountry(ImsCustomer customer)
		{
			if (customer == null)
				return "";
			if (customer.Country != "")
				return customer.Country;
			string[] values = { customer.Nif, customer.Nis, customer.Rc, customer.Ai };
			return values.Any(v => !string.IsNullOrEmpty(v)) ? "DZ" : "";
		}
		private string SelectedCountry()
		{
			CompanyCountry value = country.SelectedItem as CompanyCountry;
			return value == null ? "" : value.Code;
		}
		/// <summary>
		/// The company profile's country is trimmed and upper-cased. A failed load, other than
		/// OutOfMemoryException, yields "" so the dialog can still open.
		/// </summary>
		internal static string DefaultCustomerCountry(ImsStore ims)
		{
			try
			{
				CompanyProfile company = ims == null ? null : CompanyProfileStore.Load(ims);
				return company == null ? "" : (company.Country ?? "").Trim().ToUpperInvariant();
			}
			catch (Exception ex)
			{
				if (ex is OutOfMemoryException)
					throw;
				return "";
			}
		}
		private bool CanRead()
		{
			return PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read");
		}
		/// <summary>
		/// Write access includes read access, both write permissions, and a loaded, writable store.
		/// </summary>
		private bool CanWrite()
		{
			return CanRead() && EmployeeAccess.Has("customers.write")
				&& EmployeeAccess.Has("data.write") && erp.Ims.Loaded && !erp.Ims.ReadOnly;
		}
		/// <summary>
		/// Both values are written into the customer by Save exactly as they are. The country one
		/// follows the combo box from the moment the user changes it.
		/// </summary>
		private string registration = "";
		private string registrationCountry = "";
		public CustomerForm(ErpStore erp, ImsCustomer existing, Font font)
		{
			this.erp = erp; old = existing; Font = font;
			Text = existing == null ? L.T("erpCustNew") : BusinessRecordLifecycleText.T("lifeEditTitle");
			FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
			ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(610, 390);

			string[] names = { L.T("erpCustName"), L.T("sAddress"), L.T("sPhone"), L.T("set_email"), L.T("sActivity") };
			int label = names.Max(s => TextRenderer.MeasureText(s, font).Width) + 8, x = 12 + label, y = 12;
			// Only the first five boxes are placed and added to Controls. Indices 5 to 8 just
			// carry Nif, Nis, Rc and Ai between loading, the registration editor and Save.
			boxes = new TextBox[9];
			for (int i = 0; i < names.Length; i++)
			{
				Controls.Add(new Label { Left = 12, Top = y + 3, Width = label, Text = names[i], UseMnemonic = false });
				boxes[i] = new TextBox { Left = x, Top = y, Width = ClientSize.Width - x - 12 };
				Controls.Add(boxes[i]);
				y += 28;
			}
			for (int i = names.Length; i < boxes.Length; i++)
				boxes[i] = new TextBox();

			Controls.Add(new Label { Left = 12, Top = y + 3, Width = label, Text = PartyRegistrationUi.CountryLabel, UseMnemonic = false });
			country = new ComboBox { Name = "customerCountry", Left = x, Top = y, Width = ClientSize.Width - x - 12, DropDownStyle = ComboBoxStyle.DropDownList };
			// A default-constructed entry is listed before the real countries.
			country.Items.Add(new CompanyCountry());
			foreach (CompanyCountry value in CompanyCountries.All())
				country.Items.Add(value);
			Controls.Add(country);
			y += 31;
			registrationButton = new Button { Name = "customerRegistration", Left = x, Top = y, Width = ClientSize.Width - x - 12, Height = 29, Text = PartyRegistrationUi.Title };
			Controls.Add(registrationButton);
			y += 34;
			pro = new CheckBox { Left = x, Top = y, Width = ClientSize.Width - x - 12, Text = L.T("sPro") }; Controls.Add(pro);
			y += 26;
			Controls.Add(new Label { Left = 12, Top = y, Width = ClientSize.Width - 24, Height = 45, ForeColor = Color.DimGray, Text = existing == null ? L.T("erpCustKeep") : BusinessRecordLifecycleText.T("lifeEditHelp") });
			y += 47;
			err = TextAccessController.Content(new Label { Left = 12, Top = y, Width = ClientSize.Width - 24, Height = 32, ForeColor = Color.Firebrick }); Controls.Add(err);
			Button ok = new Button { Text = L.T("btnSave"), Top = ClientSize.Height - 36, Height = 27 },
				cancel = new Button { Text = L.T("btnCancel"), Top = ClientSize.Height - 36, Height = 27, DialogResult = DialogResult.Cancel };
			cancel.Width = Math.Max(90, TextRenderer.MeasureText(cancel.Text, font).Width + 24);
			cancel.Left = ClientSize.Width - 12 - cancel.Width;
			ok.Width = Math.Max(90, TextRenderer.MeasureText(ok.Text, font).Width + 24);
			ok.Left = cancel.Left - 6 - ok.Width;
			Controls.Add(ok); Controls.Add(cancel);
			AcceptButton = ok; CancelButton = cancel;
			if (existing != null)
			{
				string[] v = { existing.Name, existing.Address, existing.Phone, existing.Email, existing.Activity, existing.Nif, existing.Nis, existing.Rc, existing.Ai };
				for (int i = 0; i < v.Length; i++)
					boxes[i].Text = v[i] ?? "";
				pro.Checked = existing.Pro;
				ActiveControl = boxes[0];
			}
			// An existing customer keeps the country derived from its own data. Only a new one
			// takes the company default.
			registrationCountry = RegistrationCountry(existing);
			if (existing == null)
				registrationCountry = DefaultCustomerCountry(erp.Ims);
			// Migrate reads the four boxes, so this must come after they are filled from the
			// existing customer.
			registration = PartyRegistration.Migrate(registrationCountry, existing == null ? "" : existing.Registration,
				boxes[5].Text, boxes[6].Text, boxes[7].Text, boxes[8].Text);
			// If no Code matches, FirstOrDefault gives null and no country is selected. The
			// handler is attached afterwards, so this initial selection does not overwrite
			// registrationCountry.
			country.SelectedItem = country.Items.Cast<CompanyCountry>().FirstOrDefault(c => c.Code == registrationCountry);
			country.SelectedIndexChanged += (s, e) => registrationCountry = SelectedCountry();
			registrationButton.Click += (s, e) =>
			{
				string updated;
				// The editor gets the read and write checks as delegates so it can recheck them
				// itself. The extra guard throws UnauthorizedAccessException if write access has
				// gone by the time it saves.
				if (PartyRegistrationUi.Edit(this, registrationCountry, registration, boxes[5].Text,
					boxes[6].Text, boxes[7].Text, boxes[8].Text, CanRead, CanWrite,
					() => { if (!CanWrite()) throw new UnauthorizedAccessException(L.T("readOnly")); },
					out updated))
				{
					registration = updated;
					// The four boxes are refilled by reading the registration as "DZ" fields,
					// whatever country is selected. A key missing from the result clears its box.
					var fields = PartyRegistration.Fields("DZ", registration, boxes[5].Text, boxes[6].Text, boxes[7].Text, boxes[8].Text);
					string[] keys = { "nif", "nis", "rc", "ai" };
					for (int i = 0; i < keys.Length; i++)
					{
						var value = fields.FirstOrDefault(v => v.Key == keys[i]);
						boxes[5 + i].Text = value == null ? "" : value.Value;
					}
				}
			};
			// Editing controls follow CanWrite, while the registration button needs only read
			// access. Losing read access wipes everything entered and closes a visible form.
			Action refreshAccess = () => {
				bool read = CanRead(); bool write = CanWrite();
				ok.Enabled = write; foreach (TextBox box in boxes) box.ReadOnly = !write; pro.Enabled = write;
				country.Enabled = write; registrationButton.Enabled = read;
				// The denied message is cleared only when it is the text shown, so an earlier save
				// error stays visible.
				if (!write) err.Text = BusinessRecordLifecycleText.T("lifeEditDenied");
				else if (err.Text == BusinessRecordLifecycleText.T("lifeEditDenied")) err.Text = "";
				if (!read)
				{
					foreach (TextBox box in boxes) box.Text = "";
					registration = ""; pro.Checked = false; country.SelectedIndex = -1;
					if (Visible) Close();
				}
			};
			// The refresh is queued with BeginInvoke instead of running inside the event. A form
			// that has no handle or is being disposed is skipped, and an InvalidOperationException
			// from a handle that disappears in between is swallowed.
			EventHandler accessChanged = (s, e) =>
			{
				if (IsDisposed || Disposing || !IsHandleCreated) return;
				try { BeginInvoke(refreshAccess); }
				catch (InvalidOperationException) { return; }
			};
			PlanAccess.Changed += accessChanged; EmployeeAccess.Changed += accessChanged;
			// Unsubscribing on close stops the static events from keeping a reference to this
			// form.
			FormClosed += (s, e) => { PlanAccess.Changed -= accessChanged; EmployeeAccess.Changed -= accessChanged; };
			// Runs once now so the initial control state matches current access.
			refreshAccess();
			ok.Click += (s, e) => Save();
		}
		private void Save()
		{
			err.Text = "";
			try
			{
				// Only read permissions are required here. Any exception below lands in the catch
				// and keeps the dialog open.
				PlanAccess.Require("customers"); EmployeeAccess.Require("customers.read");
				// Each field is trimmed, so a box holding only spaces is saved as "".
				Func<int, string> v = (int i) => boxes[i].Text.Trim();
				var customer = new ImsCustomer
				{
					Id = old != null ? old.Id : 0,
					Name = v(0),
					Address = v(1),
					Phone = v(2),
					Email = v(3),
					Activity = v(4),
					Nif = v(5),
					Nis = v(6),
					Rc = v(7),
					Ai = v(8),
					Country = registrationCountry,
					Registration = registration,
					Pro = pro.Checked
				};
				// A new customer goes with Id 0 through SaveCustomer, and an existing one keeps
				// its Id and goes through EditCustomerRecord. Both fill Changed.
				Result = old == null ? erp.SaveCustomer(customer, out Changed)
					: erp.EditCustomerRecord(customer, out Changed);
				// Setting DialogResult closes the modal. This line is reached only when the store
				// call returned without throwing.
				DialogResult = DialogResult.OK;
			}
			catch (Exception ex)
			{
				// Permission failures and store errors alike show as the red message, and the
				// dialog stays open for correction.
				err.Text = ex.Message;
			}
		}
	}
}
