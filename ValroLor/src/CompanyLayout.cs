/*
 * Supports a layout editor for company document templates. It holds Win32 redraw helpers and a
 * cached screen DPI, and it translates element names, bindings, party and field labels and English
 * notes into the current language through CompanySetupText. A TypeDescriptionProvider wraps the
 * properties of template elements, the page wrapper and table columns, so that
 * TypeDescriptor-based property editors show translated names, categories and choice lists.
 * CompanySourceCanvas draws a source page scaled to fit and lets the user drag a selection
 * rectangle measured in page units. Note translation builds its regex cache on first use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing.Text;

namespace ValroLor {
/// <summary>
/// Win32 message and RedrawWindow flag values with their user32 imports, plus a lazily read screen
/// DPI.
/// </summary>
internal static class CompanyLayoutNative
{
	internal const int WM_SETREDRAW = 0x000B;
	internal const uint RDW_INVALIDATE = 0x0001;
	internal const uint RDW_ERASE = 0x0004;
	internal const uint RDW_ALLCHILDREN = 0x0080;
	internal const uint RDW_UPDATENOW = 0x0100;
	internal const uint RDW_FRAME = 0x0400;
	[DllImport("user32.dll")]
	internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
	[DllImport("user32.dll")]
	internal static extern bool RedrawWindow(IntPtr hWnd, IntPtr update, IntPtr region, uint flags);
	/// <summary>
	/// Zero means the DPI has not been read yet.
	/// </summary>
	private static float dpi;
	/// <summary>
	/// Reads DpiX from a Graphics for the desktop once, then returns the cached value; falls back
	/// to 96 if creation throws or yields a non-positive value.
	/// </summary>
	internal static float Dpi()
	{
		if (dpi <= 0f)
		{
			try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX; }
			catch (Exception) { dpi = 96f; }
			if (dpi <= 0f) dpi = 96f;
		}
		return dpi;
	}
}
internal static class CompanyLayoutTexts
{
	/// <summary>
	/// Read by Binding and by the Box.Binding choice list; when no entry matches a company.id key,
	/// that key itself is shown as the label.
	/// </summary>
	internal static List<CompanyIdentifier> Identifiers = new List<CompanyIdentifier>();
	/// <summary>
	/// For "company.id:abc", Substring(11) drops the 11-character prefix and the identifier's
	/// trimmed label fills layBIdentifier, with layBNoLabel used for an empty label. Other bindings
	/// look up "layB." plus the binding, and an empty binding looks up "layB.none". If T returns
	/// the key unchanged, which means no translation exists, the raw binding is returned.
	/// </summary>
	internal static string Binding(string binding)
	{
		binding = binding ?? "";
		if (binding.StartsWith("company.id:", StringComparison.Ordinal))
		{
			string key = binding.Substring(11);
			CompanyIdentifier id = Identifiers.FirstOrDefault(x => x.Key == key);
			string label = id == null ? key : (id.Label ?? "").Trim();
			return string.Format(T("layBIdentifier"), label == "" ? T("layBNoLabel") : label);
		}
		string name = "layB." + (binding == "" ? "none" : binding);
		string text = T(name);
		return text == name ? binding : text;
	}
	/// <summary>
	/// English element names mapped to their text keys.
	/// </summary>
	private static readonly Dictionary<string, string> names = new Dictionary<string, string>{
		{ "Company", "layNCompany" }, { "Company details", "layNCompanyDetails" }, { "Document", "layNDocument" },
		{ "Number", "layNNumber" }, { "Date", "layNDate" }, { "Source document", "layNSource" }, { "Customer", "layNCustomer" },
		{ "Bank account", "layNBank" }, { "Payment", "layNPayment" }, { "Due date", "layNDue" }, { "Totals", "layNTotals" },
		{ "Page", "layNPage" }, { "Notes / payment terms", "layNNotes" }, { "Element", "layNElement" },
		{ "Reviewed text", "layNReviewedText" }, { "Separator", "layNewLine" }, { "Box", "layNewBox" }, { "Selected sample text (review)", "laySelectedText" },
		{ "Reviewed branding", "layBranding" } };
	/// <summary>
	/// The default binding for each English element name, used by Element to hide a binding that
	/// the name already implies.
	/// </summary>
	private static readonly Dictionary<string, string> usual = new Dictionary<string, string>{
		{ "Company", "company.name" }, { "Company details", "company.details" }, { "Document", "document.type" },
		{ "Number", "document.number" }, { "Date", "document.date" }, { "Source document", "document.source" },
		{ "Customer", "customer.details" }, { "Bank account", "company.bank" }, { "Payment", "document.payment" },
		{ "Due date", "document.due" }, { "Totals", "totals" }, { "Page", "page" },
		{ "Notes / payment terms", "document.notes" } };
	/// <summary>
	/// Null becomes empty. A name such as "Sample: Logo" loses its 8-character prefix and "Logo"
	/// fills layNSample; unknown names pass through unchanged.
	/// </summary>
	internal static string Name(string name)
	{
		name = name ?? "";
		string key;
		if (names.TryGetValue(name, out key)) return T(key);
		if (name.StartsWith("Sample: ", StringComparison.Ordinal)) return string.Format(T("layNSample"), name.Substring(8));
		return name;
	}
	internal static string Element(CompanyTemplateElement e)
	{
		string label = Name(e.Name);
		string field = string.IsNullOrEmpty(e.Binding) ? "" : Binding(e.Binding);
		// The binding meaning appears only when it is not already implied by the element name.
		string usualBinding;
		// The local usual shadows the field, so the field is reached by its class name. Example:
		// name "Date" with binding "document.date" is usual and gives "✓ " plus the translated
		// name, while name "Date" with binding "page" adds " [" plus the page binding text plus
		// "]".
		bool usual = field == "" || (CompanyLayoutTexts.usual.TryGetValue(e.Name ?? "", out usualBinding) && usualBinding == e.Binding);
		bool duplicate = usual || string.Equals(label, field, StringComparison.CurrentCultureIgnoreCase);
		return (e.Included ? "✓ " : "○ ") + label + (duplicate ? "" : " [" + field + "]");
	}
	/// <summary>
	/// Only the "unassigned" id is translated; every other party shows its own label.
	/// </summary>
	internal static string Party(CompanyInvoiceParty p)
	{
		return p.Id == "unassigned" ? T("layUnassigned") : p.Label;
	}
	internal static string Field(CompanyInvoiceField f)
	{
		// Only the eight built-in keys in basic use the "set_" texts from L; custom fields keep
		// their stored label.
		if (Array.IndexOf(basic, f.Key) >= 0) return L.T("set_" + f.Key);
		return f.Label;
	}
	private static readonly string[] basic = new[] { "company", "activity", "address", "phone", "email", "capital", "rib", "bank" };
	/// <summary>
	/// Pairs of pattern and text key, built on the first translation into a language other than
	/// English.
	/// </summary>
	private static List<KeyValuePair<Regex, string>> notes;
	/// <summary>
	/// Matches an English note against every layW template and re-formats it with the translated
	/// template. The captured arguments are passed through Note recursively, so a nested note is
	/// translated too. The first matching pattern wins, and a note that matches none is returned
	/// unchanged.
	/// </summary>
	internal static string Note(string note)
	{
		if (string.IsNullOrEmpty(note) || L.Cur == 0) return note; // English is the source
		if (notes == null)
		{
			List<KeyValuePair<Regex, string>> built = new List<KeyValuePair<Regex, string>>();
			foreach (string key in CompanySetupText.Keys.Where(k => k.StartsWith("layW", StringComparison.Ordinal)))
			{
				// Regex.Escape turns "{" into "\{" but leaves "}", so "{0}" appears as "\{0}" and
				// is replaced by a capture group; only {0} and {1} become groups.
				string pattern = "^" + Regex.Escape(CompanySetupText.English(key)).Replace(@"\{0}", "(.*)").Replace(@"\{1}", "(.*)") + "$";
				built.Add(new KeyValuePair<Regex, string>(new Regex(pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant), key));
			}
			notes = built;
		}
		foreach (KeyValuePair<Regex, string> pair in notes)
		{
			Match m = pair.Key.Match(note);
			if (!m.Success) continue;
			object[] args = new object[m.Groups.Count - 1];
			for (int i = 1; i < m.Groups.Count; i++) args[i - 1] = Note(m.Groups[i].Value);
			return string.Format(T(pair.Value), args);
		}
		return note;
	}
	private static string T(string key) { return CompanySetupText.T(key); }
}
/// <summary>
/// Chains to the provider already registered for each type, so the base property set still comes
/// from the parent provider and is only wrapped.
/// </summary>
internal sealed class CompanyLayoutDescriptions : TypeDescriptionProvider {
	private static readonly TypeConverter column = new CompanyColumnText();
	/// <summary>
	/// Renders a column as its label followed by its translated binding in parentheses, for example
	/// "Qty (quantity text)".
	/// </summary>
	private sealed class CompanyColumnText : TypeConverter {
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
			CompanyTableColumn column = value as CompanyTableColumn;
			if (destinationType == typeof(string) && column != null) return column.Label + " (" + CompanyLayoutProperty.Choice("Column", column.Binding) + ")";
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
	private sealed class Descriptor : CustomTypeDescriptor {
		private readonly Type type;
		public Descriptor(ICustomTypeDescriptor parent, Type type) : base(parent) { this.type = type; }
		public override PropertyDescriptorCollection GetProperties() { return Wrap(base.GetProperties()); }
		public override PropertyDescriptorCollection GetProperties(Attribute[] attributes) { return Wrap(base.GetProperties(attributes)); }
		private PropertyDescriptorCollection Wrap(PropertyDescriptorCollection all) {
			List<PropertyDescriptor> properties = new List<PropertyDescriptor>();
			// Each property is wrapped with the kind prefix of the described type, so keys look
			// like "Box.X" or "Column.Binding".
			foreach (PropertyDescriptor p in all) properties.Add(new CompanyLayoutProperty(p, CompanyLayoutDescriptions.Kind(type)));
			return new PropertyDescriptorCollection(properties.ToArray(), true);
		}
		public override TypeConverter GetConverter() { return type == typeof(CompanyTableColumn) ? column : base.GetConverter(); }
	}
	private static bool registered;
	/// <summary>
	/// The flag makes repeated calls do nothing, so each type gets one provider in the chain.
	/// </summary>
	internal static void Register() {
		if (registered) return; registered = true;
		foreach (Type type in new[] { typeof(CompanyTemplateElement), typeof(CompanyPageProperties), typeof(CompanyTableColumn) })
			TypeDescriptor.AddProvider(new CompanyLayoutDescriptions(TypeDescriptor.GetProvider(type)), type);
	}
	private CompanyLayoutDescriptions(TypeDescriptionProvider parent) : base(parent) { }
	public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance) {
		// The runtime type of the instance takes precedence over objectType when choosing the
		// kind.
		return new Descriptor(base.GetTypeDescriptor(objectType, instance), instance != null ? instance.GetType() : objectType);
	}
	/// <summary>
	/// Any type other than element or column is treated as "Page".
	/// </summary>
	internal static string Kind(Type type) { if (type == typeof(CompanyTemplateElement)) return "Box"; return type == typeof(CompanyTableColumn) ? "Column" : "Page"; }
}
/// <summary>
/// Delegates everything to the wrapped descriptor except the display name, description, category,
/// converter, and the value read for Box.Name.
/// </summary>
internal sealed class CompanyLayoutProperty : PropertyDescriptor {
	private readonly PropertyDescriptor inner;
	private readonly string key;
	public CompanyLayoutProperty(PropertyDescriptor p, string kind) : base(p) { inner = p; key = kind + "." + p.Name; }
	/// <summary>
	/// Example: DisplayName for "Box.X" looks up "layPBox.X" and falls back to the inner display
	/// name when that row has no translation.
	/// </summary>
	private static string Text(string row, string fallback) { string value = CompanySetupText.T(row); return value == row ? fallback : value; }
	public override string DisplayName { get { return Text("layP" + key, inner.DisplayName); } }
	public override string Description { get { return Text("layD" + key, inner.Description); } }
	public override string Category { get { string group = Group(key); return group == null ? inner.Category : CompanySetupText.T(group); } }
	/// <summary>
	/// Page keys not listed here, such as TableLeft or Columns, fall into the table category.
	/// Column keys go to the column category, and any other Box key returns null so the inner
	/// category is kept.
	/// </summary>
	private static string Group(string key)
	{
		switch (key) {
			case "Box.X":
			case "Box.Y":
			case "Box.Width":
			case "Box.Height":
				return "layCatPlace";
			case "Box.Name":
			case "Box.Kind":
			case "Box.Binding":
			case "Box.Text":
				return "layCatContent";
			case "Box.Font":
			case "Box.FontSize":
			case "Box.Bold":
			case "Box.Color":
			case "Box.Background":
			case "Box.Align":
				return "layCatStyle";
			case "Box.Repeat":
			case "Box.Included":
			case "Box.Reviewed":
				return "layCatPrint";
			case "Page.Name":
			case "Page.PageWidth":
			case "Page.PageHeight":
				return "layCatPage";
		}
		if (key.StartsWith("Page.", StringComparison.Ordinal)) return "layCatTable";
		return key.StartsWith("Column.", StringComparison.Ordinal) ? "layCatColumn" : null;
	}
	/// <summary>
	/// Looks up for example "layVKind.Line" and shows the raw value when there is no translation.
	/// </summary>
	internal static string Choice(string list, string value) { return Text("layV" + list + "." + value, value); }
	private static readonly TypeConverter yesNo = new CompanyYesNoConverter();
	private static readonly TypeConverter kinds = new CompanyChoiceConverter(() => new[] { "Text", "Line", "Box", "Image" }, v => Choice("Kind", v));
	private static readonly TypeConverter aligns = new CompanyChoiceConverter(() => new[] { "left", "center", "right" }, v => Choice("Align", v));
	private static readonly TypeConverter repeats = new CompanyChoiceConverter(() => new[] { "All", "First", "Last" }, v => Choice("Repeat", v));
	private static readonly TypeConverter columns = new CompanyChoiceConverter(() => new[] { "reference", "description", "quantity", "price", "amount", "index" }, v => Choice("Column", v));
	/// <summary>
	/// Bindings are given as a function, so the company identifier entries reflect Identifiers at
	/// the moment the list is requested.
	/// </summary>
	private static readonly TypeConverter fields = new CompanyChoiceConverter(() => CompanyTemplateRenderer.Bindings.Concat(CompanyLayoutTexts.Identifiers.Select(x => "company.id:" + x.Key)), CompanyLayoutTexts.Binding);
	public override TypeConverter Converter {
		get {
			// The bool check comes first, so every bool property gets the yes/no converter
			// whatever its key.
			if (inner.PropertyType == typeof(bool)) return yesNo;
			switch (key) {
				case "Box.Kind": return kinds;
				case "Box.Align": return aligns;
				case "Box.Repeat": return repeats;
				case "Column.Binding": return columns;
				case "Box.Binding": return fields;
			}
			return inner.Converter;
		}
	}
	/// <summary>
	/// Only the Box.Name value is translated on read; SetValue passes values through unchanged.
	/// </summary>
	public override object GetValue(object component) { object value = inner.GetValue(component); return key == "Box.Name" ? CompanyLayoutTexts.Name(value as string) : value; }
	public override Type ComponentType { get { return inner.ComponentType; } }
	public override bool IsReadOnly { get { return inner.IsReadOnly; } }
	public override Type PropertyType { get { return inner.PropertyType; } }
	public override bool CanResetValue(object component) { return inner.CanResetValue(component); }
	public override void ResetValue(object component) { inner.ResetValue(component); }
	public override void SetValue(object component, object value) { inner.SetValue(component, value); }
	public override bool ShouldSerializeValue(object component) { return inner.ShouldSerializeValue(component); }
	public override object GetEditor(Type editorBaseType) { return inner.GetEditor(editorBaseType); }
	public override bool SupportsChangeEvents { get { return inner.SupportsChangeEvents; } }
	public override void AddValueChanged(object component, EventHandler handler) { inner.AddValueChanged(component, handler); }
	public override void RemoveValueChanged(object component, EventHandler handler) { inner.RemoveValueChanged(component, handler); }
}
// Display-only wrapper: the selected template remains the original domain object.
internal sealed class CompanyPageProperties {
	private readonly CompanyInvoiceTemplate t;
	public CompanyPageProperties(CompanyInvoiceTemplate value) { t = value; }
	public string Name { get { return t.Name; } set { t.Name = value; } }
	public double PageWidth { get { return t.PageWidth; } set { t.PageWidth = value; } }
	public double PageHeight { get { return t.PageHeight; } set { t.PageHeight = value; } }
	/// <summary>
	/// The Table and Header property names here form the "Page." keys used for translated texts and
	/// categories, and they map onto the template's TableX, TableY and TableHeader.
	/// </summary>
	public double TableLeft { get { return t.TableX; } set { t.TableX = value; } }
	public double TableTop { get { return t.TableY; } set { t.TableY = value; } }
	public double TableWidth { get { return t.TableWidth; } set { t.TableWidth = value; } }
	public double TableBottom { get { return t.TableBottom; } set { t.TableBottom = value; } }
	public string TableFont { get { return t.TableFont; } set { t.TableFont = value; } }
	public double TableFontSize { get { return t.TableFontSize; } set { t.TableFontSize = value; } }
	public string TableColor { get { return t.TableColor; } set { t.TableColor = value; } }
	public string HeaderColor { get { return t.TableHeader; } set { t.TableHeader = value; } }
	/// <summary>
	/// Returns the template's own list, so column edits change the template directly.
	/// </summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
	public List<CompanyTableColumn> Columns { get { return t.Columns; } }
}
/// <summary>
/// Shows a source page scaled to fit the control, with its image or, when none exists, its text
/// items, and lets the user drag out a selection measured in page units.
/// </summary>
internal sealed class CompanySourceCanvas : Control {
	public CompanySourcePage Page;
	public Image Image;
	/// <summary>
	/// Stored in page units and scaled to the screen when painted.
	/// </summary>
	public RectangleF Selection;
	/// <summary>
	/// Drawn only while Page is null.
	/// </summary>
	public string Message = "";
	/// <summary>
	/// Drag anchor in page units.
	/// </summary>
	private PointF start;
	private bool selecting;
	public CompanySourceCanvas() {
		DoubleBuffered = true;
		ResizeRedraw = true;
		BackColor = Color.FromArgb(214, 211, 205);
	}
	/// <summary>
	/// Fits the page inside a 10-pixel gap and centres it. Example: a 620x420 client and a 600x800
	/// page give scale min(600/600, 400/800) = 0.5, which yields a 300x400 area at (160, 10). The
	/// area is empty when there is no page, a size is not positive, or the client is too small.
	/// </summary>
	internal RectangleF PageArea {
		get {
			if (Page == null || Page.Width <= 0 || Page.Height <= 0) return RectangleF.Empty;
			const float Gap = 10;
			float scale = (float)Math.Min((ClientSize.Width - 2 * Gap) / Page.Width, (ClientSize.Height - 2 * Gap) / Page.Height);
			if (scale <= 0) return RectangleF.Empty;
			float width = (float)(Page.Width * scale), height = (float)(Page.Height * scale);
			return new RectangleF((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
		}
	}
	/// <summary>
	/// The margin is at least 8 pixels or 0.6 of the font height, and width and height never drop
	/// below 1.
	/// </summary>
	internal RectangleF MessageArea { get {
		float margin = Math.Max(8, Font.Height * 0.6f);
		return new RectangleF(margin, margin, Math.Max(1, ClientSize.Width - 2 * margin), Math.Max(1, ClientSize.Height - 2 * margin));
	} }
	public void LoadPage() {
		if (Image != null) { Image.Dispose(); Image = null; }
		// Copying into a new Bitmap lets the image loaded from the file be disposed at once; a
		// missing file leaves Image null, so OnPaint draws the text items instead.
		if (Page != null && File.Exists(Page.ImagePath)) using (Image source = Image.FromFile(Page.ImagePath)) Image = new Bitmap(source);
		Invalidate();
	}
	protected override void OnPaint(PaintEventArgs e) {
		base.OnPaint(e);
		if (Page == null) { e.Graphics.DrawString(Message, Font, Brushes.Black, MessageArea); return; }
		RectangleF area = PageArea;
		if (area.IsEmpty) return;
		float scale = (float)(area.Width / Page.Width);
		e.Graphics.FillRectangle(Brushes.White, area);
		if (Image != null) e.Graphics.DrawImage(Image, area);
		else foreach (CompanySourceText item in Page.Text) using (Font font = new Font("Arial", Math.Max(5f, (float)item.Size * scale), GraphicsUnit.Pixel))
			e.Graphics.DrawString(item.Text, font, Brushes.Black, area.X + (float)item.X * scale, area.Y + (float)item.Y * scale);
		if (!Selection.IsEmpty) {
			RectangleF rectangle = new RectangleF(area.X + Selection.X * scale, area.Y + Selection.Y * scale, Selection.Width * scale, Selection.Height * scale);
			// Alpha 40 keeps the page visible under the highlight.
			using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, 180, 120, 20))) e.Graphics.FillRectangle(fill, rectangle);
			e.Graphics.DrawRectangle(Pens.DarkGoldenrod, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
		}
	}
	/// <summary>
	/// Converts a client point to page units clamped to the page bounds. Callers ensure Page is set
	/// and the area is not empty. Example: with an area at (160, 10) and scale 0.5, a click at
	/// (260, 110) maps to (200, 200).
	/// </summary>
	private PointF PointAt(Point p) {
		RectangleF area = PageArea;
		float scale = (float)(area.Width / Page.Width);
		return new PointF(Math.Max(0, Math.Min((float)Page.Width, (p.X - area.X) / scale)), Math.Max(0, Math.Min((float)Page.Height, (p.Y - area.Y) / scale)));
	}
	/// <summary>
	/// Capturing the mouse keeps moves tracked outside the control; the old Selection stays until
	/// the first move.
	/// </summary>
	protected override void OnMouseDown(MouseEventArgs e) { if (Page == null || PageArea.IsEmpty) return; start = PointAt(e.Location); selecting = true; Capture = true; }
	protected override void OnMouseMove(MouseEventArgs e) {
		if (!selecting || Page == null || PageArea.IsEmpty) return;
		PointF p = PointAt(e.Location);
		// Min and Abs keep the rectangle positive when dragging up or to the left.
		Selection = new RectangleF(Math.Min(start.X, p.X), Math.Min(start.Y, p.Y), Math.Abs(p.X - start.X), Math.Abs(p.Y - start.Y));
		Invalidate();
	}
	/// <summary>
	/// Ends the drag but keeps the final Selection.
	/// </summary>
	protected override void OnMouseUp(MouseEventArgs e) { selecting = false; Capture = false; }
	protected override void Dispose(bool disposing) { if (disposing && Image != null) Image.Dispose(); base.Dispose(disposing); }
}
} // namespace ValroLor
