/*
 * Two modal forms let the operator choose a country's photo size or set a custom one.
 * CatalogDialog lists Presets.Catalog() filtered through World.Search as the search text changes,
 * exposes the selected row's Country through Chosen, and can drop a stored shop preset.
 * PaperDialog fills millimetre fields from the country or from the photo's resolution, checks them
 * on OK, and builds a new Country whose route is "shop" or "job", storing shop ones through
 * Presets.Keep. The caller reads Chosen or Result once ShowDialog returns OK.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Scenic.Passports
{
	internal sealed class CatalogDialog : Form
	{
		internal TextBox search = new TextBox();
		internal ListView list = new ListView();
		internal Button ok = new Button(), cancel = new Button(), remove = new Button();
		/// <summary>
		/// The catalogue with shop presets applied. It is read when the dialog is built and read
		/// again only after a removal, so searching filters this array and does not reload the
		/// preset file.
		/// </summary>
		Country[] catalog = Presets.Catalog();

		/// <summary>
		/// Null when no row is selected. Otherwise it is the Country that Fill stored in the row's
		/// Tag, which may be a shop preset rather than the world entry.
		/// </summary>
		internal Country Chosen { get { return list.SelectedItems.Count == 0 ? null : (Country)list.SelectedItems[0].Tag; } }

		public CatalogDialog()
		{
			Text = "Country catalogue"; Font = new Font("Segoe UI", 10);
			ClientSize = new Size(640, 480); MinimumSize = new Size(480, 360);
			StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; ShowInTaskbar = false;
			search.Dock = DockStyle.Top; search.AccessibleName = "Country name or code";
			list.Dock = DockStyle.Fill; list.View = View.Details; list.FullRowSelect = true;
			list.MultiSelect = false; list.HideSelection = false;
			list.Columns.Add("Country", 220); list.Columns.Add("Code", 60);
			list.Columns.Add("Size", 130); list.Columns.Add("Status", 200);
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48,
				FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
			Workbench.Style(ok, "Choose", true); Workbench.Style(cancel, "Cancel");
			Workbench.Style(remove, "Remove shop preset");
			ok.Size = cancel.Size = new Size(100, 34); remove.Size = new Size(180, 34);
			buttons.Controls.AddRange(new Control[] { ok, cancel, remove });
			Controls.Add(list); Controls.Add(search); Controls.Add(buttons);
			// Choose and Cancel close the dialog through DialogResult alone, so neither needs a
			// Click handler.
			ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
			AcceptButton = ok; CancelButton = cancel;
			// Each change of text rebuilds the list from the cached array, which clears the
			// selection.
			search.TextChanged += (s, e) => Fill();
			list.SelectedIndexChanged += (s, e) => Enable();
			// A double-click on empty space leaves the dialog open, because Chosen is then null.
			list.DoubleClick += (s, e) => { if (Chosen != null) DialogResult = DialogResult.OK; };
			remove.Click += (s, e) =>
			{
				// Dropping the preset puts the catalogue's own entry back, still selected.
				string code = Chosen.Code;
				// The code is read first because Fill clears the list, after which Chosen is null.
				// Without the fresh Catalog() call, the row would keep showing the preset's sizes.
				Presets.Remove(code); catalog = Presets.Catalog(); Fill();
				// Setting Selected raises SelectedIndexChanged, so Enable runs again. Choose comes
				// back on, and Remove goes off because the restored entry's route is no longer
				// "shop".
				foreach (ListViewItem item in list.Items) item.Selected = ((Country)item.Tag).Code == code;
			};
			Fill();
		}

		void Fill()
		{
			list.BeginUpdate(); list.Items.Clear();
			foreach (Country c in World.Search(catalog, search.Text))
				list.Items.Add(new ListViewItem(new[] { c.Name, c.Code, c.Dimensions, c.Status }) { Tag = c });
			list.EndUpdate(); Enable();
		}

		void Enable()
		{
			// Remove is offered only for entries that Presets.Catalog replaced with a stored
			// preset, the only ones routed "shop" here.
			ok.Enabled = Chosen != null; remove.Enabled = Chosen != null && Chosen.Route == "shop";
		}
	}

	internal sealed class PaperDialog : Form
	{
		internal TextBox width = new TextBox(), height = new TextBox(), head = new TextBox();
		internal CheckBox keep = new CheckBox();
		internal Label problem = new Label();
		internal Button ok = new Button(), cancel = new Button();
		/// <summary>
		/// Null until Accept succeeds. Presets.Configure returns it only when the dialog closes
		/// with OK.
		/// </summary>
		internal Country Result;
		/// <summary>
		/// Everything except the three sizes and the route is copied from this entry into Result.
		/// </summary>
		readonly Country country;

		public PaperDialog(Country country, Photo photo)
		{
			this.country = country;
			Text = "Photo size for " + country.Name; Font = new Font("Segoe UI", 10);
			ClientSize = new Size(380, 292); FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
			// Each label and its box share a row. Rows are 40 px apart from y 16, so the third row
			// ends at 124, above the check box at 136.
			var fields = new[] { Tuple.Create("Width (mm)", width), Tuple.Create("Height (mm)", height),
				Tuple.Create("Head, chin to crown (mm)", head) };
			for (int i = 0; i < fields.Length; i++)
			{
				var label = new Label { Text = fields[i].Item1, TextAlign = ContentAlignment.MiddleLeft };
				label.SetBounds(16, 16 + i * 40, 200, 28); fields[i].Item2.SetBounds(224, 16 + i * 40, 140, 28);
				Controls.Add(label); Controls.Add(fields[i].Item2);
			}
			// The country's own size comes first. Without one, a photo that states its resolution gives its
			// physical size, so a portrait already cut to size is confirmed as it is.
			if (country.HasDimensions)
			{
				width.Text = Mm(country.Width); height.Text = Mm(country.Height); head.Text = Mm(country.Head);
			}
			else if (photo != null && photo.DpiX > 0 && photo.DpiY > 0)
			{
				// A 600 × 800 px image at 96 dpi gives 600 × 25.4 / 96 = 158.75, shown as 158.8,
				// and 211.7 mm. The head field stays empty, so Accept refuses it until one is
				// typed.
				width.Text = Mm(photo.Image.Width * 25.4 / photo.DpiX); height.Text = Mm(photo.Image.Height * 25.4 / photo.DpiY);
			}
			keep.Text = "Keep as a shop preset"; keep.SetBounds(16, 136, 348, 28);
			problem.ForeColor = Color.FromArgb(160, 40, 30); problem.SetBounds(16, 168, 348, 60);
			Workbench.Style(ok, "OK", true); Workbench.Style(cancel, "Cancel");
			ok.SetBounds(156, 240, 100, 36); cancel.SetBounds(264, 240, 100, 36);
			Controls.AddRange(new Control[] { keep, problem, ok, cancel });
			// OK has no DialogResult of its own. A click or Enter runs Accept, which closes the
			// form only once the values pass.
			cancel.DialogResult = DialogResult.Cancel; AcceptButton = ok; CancelButton = cancel;
			ok.Click += (s, e) => Accept();
		}

		/// <summary>
		/// Uses the current culture, the same one Read uses, so a value shown with a comma decimal
		/// separator parses back unchanged.
		/// </summary>
		static string Mm(double value) { return Math.Round(value, 1).ToString(CultureInfo.CurrentCulture); }

		static bool Read(TextBox box, out double value)
		{
			// Empty text, text the culture cannot parse, zero and negatives all fail.
			// NumberStyles.Float allows a sign, a decimal point and an exponent, but no thousands
			// separator.
			return double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value) && value > 0;
		}

		void Accept()
		{
			double w, h, hd;
			// A refused size leaves the dialog open with the reason shown.
			if (!Read(width, out w) || !Read(height, out h) || !Read(head, out hd))
			{
				problem.Text = "Enter the width, height and head height in millimetres, each above zero."; return;
			}
			// Equal values are refused as well, for example a head of 211.7 in a photo 211.7 high.
			if (hd >= h) { problem.Text = "The head height must be less than the photo height."; return; }
			// A shop preset is stored for every later job. Otherwise the size serves this portrait only.
			Result = new Country(country.Name, country.Code, country.Aliases, w, h, hd, country.Quantity,
				country.Note, country.Source, keep.Checked ? "shop" : "job", country.Top);
			// Only the code and the three sizes are stored, so this replaces any earlier preset
			// for the code. The quantity, note and other fields come from the world entry when
			// Catalog next runs.
			if (keep.Checked) Presets.Keep(Result);
			// Setting DialogResult closes the modal form and makes ShowDialog return OK.
			DialogResult = DialogResult.OK;
		}
	}
}
