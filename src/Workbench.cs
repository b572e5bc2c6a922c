/*
 * Lays a customer portrait onto printable passport-photo sheets for a chosen issuing country, then
 * prints the sheets or saves them as JPEGs. A portrait goes through LoadPhoto, which runs face
 * detection on a background thread. A country goes through ChooseCountry. Rebuild then renders the
 * preview sheet and records any failure in cropProblem. RefreshState reads that result to set
 * titles, labels and which buttons are enabled, so Rebuild must run before it. Run arranges the
 * sheet against the printer's safe area, exports, and sends the sheet on a background thread. The
 * busy flag makes every entry point return early while a load or run is in progress, and revision
 * feeds the key that detects repeated prints.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Scenic.Passports
{
	internal sealed class Workbench : Form
	{
		/// <summary>
		/// Shared palette; Sea marks primary buttons and the highlighted country, and Ink is the
		/// default text colour.
		/// </summary>
		static readonly Color Ink = Color.FromArgb(21, 49, 45), Sea = Color.FromArgb(16, 90, 73),
			Paper = Color.FromArgb(247, 247, 242), Muted = Color.FromArgb(76, 97, 89);
		/// <summary>
		/// Codes for the six quick-pick buttons. Each must exist in the catalog, because the
		/// constructor and Filter look them up with First, which throws on a missing code. The
		/// array length also sets how many country buttons exist.
		/// </summary>
		static readonly string[] shortcuts = { "KE", "US", "GB", "CA", "ZA", "CN" };
		PictureBox preview = new PictureBox();
		Panel controls = new Panel();
		Label file = new Label(), meta = new Label(), note = new Label(), state = new Label(), title = new Label();
		TextBox search = new TextBox();
		ComboBox printers = new ComboBox();
		CheckBox quick = new CheckBox();
		Button print = new Button(), save = new Button(), crop = new Button(), open = new Button(),
			license = new Button();
		/// <summary>
		/// Filter reuses these buttons for search results, so a search shows at most as many
		/// matches as there are shortcuts.
		/// </summary>
		Button[] countries = new Button[shortcuts.Length];
		LinkLabel source = new LinkLabel(), confirmSize = new LinkLabel();
		Country[] catalog = Presets.Catalog();
		/// <summary>
		/// Replaced in the constructor by the KE catalog entry.
		/// </summary>
		Country country = Country.All[0];
		Photo photo;
		Bitmap display;
		/// <summary>
		/// busy blocks re-entry during a load or run, marking is true while waiting for the crown
		/// and chin clicks, and locked stops the printer list's change handler from saving while
		/// LoadPrinters fills it.
		/// </summary>
		bool busy, marking, locked;
		/// <summary>
		/// Incremented whenever the photo, crop marks or confirmed size change, so a later print
		/// gets a new duplicate-detection key.
		/// </summary>
		long revision;
		/// <summary>
		/// lastSubmit holds the key of the last print that was attempted. lastExportKey adds the
		/// tile rectangles, so a run that produces the same layout can reuse the files already
		/// exported.
		/// </summary>
		string lastSubmit = "", lastExportKey = "";
		string[] lastFiles;
		/// <summary>
		/// Empty when the current sheet builds; otherwise it holds the exception message from
		/// Rebuild and blocks printing and saving.
		/// </summary>
		string cropProblem = "";
		/// <summary>
		/// Layout from the last run against the real printer area; Rebuild clears it, and
		/// RefreshState prefers it over the estimate.
		/// </summary>
		Layout actualLayout;

		string LocalPrinterFile { get { return Path.Combine(printerSettingsDirectory, "printer.txt"); } }

		/// <summary>
		/// AutoSize is off, so the caller must give the label its bounds, normally through At.
		/// </summary>
		static Label LabelFor(string text, float size, bool bold = false)
		{
			return new Label { Text = text, ForeColor = Ink, AutoSize = false,
				Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
				TextAlign = ContentAlignment.MiddleLeft };
		}

		internal static void Style(Button b, string text, bool primary = false)
		{
			b.Text = text; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 1;
			b.FlatAppearance.BorderColor = primary ? Sea : Color.FromArgb(206, 216, 205);
			b.BackColor = primary ? Sea : Color.White; b.ForeColor = primary ? Color.White : Ink;
			b.Font = new Font("Segoe UI", 10, FontStyle.Bold); b.Cursor = Cursors.Hand; b.UseVisualStyleBackColor = false;
		}

		/// <summary>
		/// Places a control at absolute coordinates inside the fixed-size, scrollable right-hand
		/// panel.
		/// </summary>
		void At(Control c, int x, int y, int w, int h)
		{
			c.SetBounds(x, y, w, h); controls.Controls.Add(c);
		}

		readonly string printerSettingsDirectory;
		readonly Func<string, IPhotoPrinter> openPrinter;
		readonly string exportDirectory;

		/// <summary>
		/// Default wiring uses real printer jobs and the Downloads folder. The other constructor
		/// lets callers substitute both and the settings folder.
		/// </summary>
		public Workbench() : this(q => new PrinterJob(q), Files.Downloads())
		{
		}

		internal Workbench(Func<string, IPhotoPrinter> printerFactory, string outputDirectory, string settingsDirectory = null)
		{
			// A null settings directory falls back to ShopLicense.Data, which is where printer.txt
			// is then kept.
			printerSettingsDirectory = settingsDirectory ?? ShopLicense.Data;
			openPrinter = printerFactory;
			exportDirectory = outputDirectory;
			country = catalog.First(c => c.Code == "KE");
			Text = "Scenic Passport Studio";
			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			Size = new Size(1080, 764);
			Font = new Font("Segoe UI", 10); BackColor = Paper; MinimumSize = new Size(820, 620);
			StartPosition = FormStartPosition.CenterScreen;
			AutoScaleMode = AutoScaleMode.Dpi;

			var bar = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Ink, Padding = new Padding(22, 0, 22, 0) };
			var heading = LabelFor("Scenic Passport Studio", 19, true);
			heading.ForeColor = Color.White; heading.Dock = DockStyle.Fill;
			Style(license, "Shop license");
			license.Dock = DockStyle.Right; license.Width = 153;
			var rightBanner = new Panel { Dock = DockStyle.Right, Width = 153, Padding = new Padding(0, 16, 0, 16) };
			license.Dock = DockStyle.Fill; rightBanner.Controls.Add(license);
			bar.Controls.Add(heading);
			bar.Controls.Add(rightBanner);
			license.Click += (s, e) => ActivateLicense();

			var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
				Padding = new Padding(20, 16, 20, 16), BackColor = Paper };
			body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360));
			body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			var left = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Margin = new Padding(0, 0, 16, 0) };
			// -1 marks the preview row, which takes the remaining height. The title, meta and
			// status rows keep fixed pixel heights.
			foreach (int h in new[] { 54, -1, 51, 60 })
				left.RowStyles.Add(h == -1 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, h));

			title.Text = "Sheet preview";
			title.Font = new Font("Segoe UI", 18, FontStyle.Bold); title.ForeColor = Ink;
			title.TextAlign = ContentAlignment.MiddleLeft; title.Dock = DockStyle.Fill;
			preview.Dock = DockStyle.Fill; preview.BackColor = Color.FromArgb(219, 226, 217);
			preview.Paint += PaintPreview; preview.MouseClick += Mark;
			meta.Dock = DockStyle.Fill; meta.TextAlign = ContentAlignment.MiddleLeft;
			meta.ForeColor = Ink; meta.Font = new Font("Segoe UI", 11, FontStyle.Bold);
			state.Dock = DockStyle.Fill; state.ForeColor = Sea; state.Font = new Font("Segoe UI", 10);
			state.Text = "Choose a portrait to begin.";
			left.Controls.Add(title, 0, 0);
			left.Controls.Add(preview, 0, 1);
			left.Controls.Add(meta, 0, 2);
			left.Controls.Add(state, 0, 3);

			var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
			// The control panel keeps a fixed size; the AutoScroll parent adds scrollbars when the
			// window is shorter than 665 pixels.
			controls.Size = new Size(324, 665); controls.BackColor = Paper;
			panel.Controls.Add(controls);
			body.Controls.Add(left, 0, 0); body.Controls.Add(panel, 1, 0);
			// body is added before bar, so bar docks to the top first and body fills what remains.
			Controls.Add(body); Controls.Add(bar);

			At(LabelFor("Portrait", 11, true), 0, 1, 312, 25);
			Style(open, "Choose photo…"); At(open, 0, 31, 320, 39);
			open.Click += async (s, e) => { await ChoosePhoto(); };
			file.ForeColor = Muted; file.AutoEllipsis = true;
			At(file, 1, 74, 318, 22); file.Text = "JPG, PNG or TIFF";
			At(LabelFor("Issuing country", 11, true), 0, 106, 160, 23);
			var all = new LinkLabel { Text = "All " + catalog.Length + " destinations…", LinkColor = Sea,
				TextAlign = ContentAlignment.MiddleRight };
			At(all, 159, 105, 160, 26);
			all.LinkClicked += async (s, e) => { await Browse(); };
			At(search, 0, 137, 320, 31); search.AccessibleName = "Country name or code";
			search.TextChanged += (s, e) => Filter();
			// Enter picks an exact catalog match first, else the single search result. An empty
			// query, or several matches with no exact one, only shows a message and selects
			// nothing.
			search.KeyDown += async (s, e) =>
			{
				if (e.KeyCode != Keys.Return) return;
				// Suppressing the key press stops the text box from handling Enter itself.
				e.SuppressKeyPress = true;
				if (busy) return;
				string query = World.Query(search.Text);
				if (string.IsNullOrWhiteSpace(query)) { Message("Type an issuing country or code."); return; }
				var exact = catalog.FirstOrDefault(c => c.Matches(query));
				Country[] matches = World.Search(catalog, query);
				if (exact == null && matches.Length != 1)
				{
					Message("Choose a country from the matches or type its full name."); return;
				}
				await ChooseCountry(exact ?? matches[0]);
			};
			// Buttons form two columns: x is i % 2 * 163 and y is 175 + i / 2 * 37; for i = 3 that
			// gives x 163 and y 212.
			for (int i = 0; i < countries.Length; i++)
			{
				var item = catalog.First(c => c.Code == shortcuts[i]);
				var b = countries[i] = new Button(); Style(b, item.Name);
				At(b, i % 2 * 163, 175 + i / 2 * 37, 157, 33); b.Tag = item;
				// The Tag is read at click time, so when Filter re-tags the button it chooses the
				// new country.
				b.Click += async (s, e) => await ChooseCountry((Country)b.Tag);
			}
			At(LabelFor("Photo printer", 11, true), 0, 294, 308, 23);
			printers.DropDownStyle = ComboBoxStyle.DropDownList; At(printers, 0, 322, 320, 31);
			// A new selection is written to printer.txt unless the list is being filled. Write
			// errors are ignored so the choice still applies, and clearing lastExportKey forces
			// the next run to export again.
			printers.SelectedIndexChanged += (s, e) =>
			{
				if (locked) return;
				try { Directory.CreateDirectory(printerSettingsDirectory); File.WriteAllText(LocalPrinterFile, printers.Text); }
				catch (IOException) { }
				lastExportKey = ""; Rebuild(); RefreshState();
			};
			quick.Text = "Print on country click or Enter"; quick.Checked = true; At(quick, 0, 355, 320, 28);
			quick.CheckedChanged += (s, e) => { if (!busy) Message(quick.Checked
				? "Country shortcuts send a print when a photo and printer are ready."
				: "Country shortcuts preview the sheet."); };
			Style(print, "Print sheets", true); At(print, 0, 396, 320, 48);
			// For a country without a confirmed size the button opens size setup instead of
			// printing. Otherwise it passes explicitButton true, so a repeat print asks before
			// sending.
			print.Click += async (s, e) =>
			{
				if (!country.Sized) await SetPaper();
				else await Run(true, true);
			};
			Style(save, "Save JPEGs"); At(save, 0, 453, 157, 35);
			save.Click += async (s, e) => await Run(false, false);
			Style(crop, "Adjust crop"); At(crop, 163, 453, 157, 35);
			crop.Click += (s, e) => BeginMarks();
			note.ForeColor = Muted; At(note, 0, 508, 320, 88);
			source.LinkColor = Sea; source.ActiveLinkColor = Ink; At(source, 0, 603, 300, 27);
			confirmSize.Text = "Set confirmed size…"; confirmSize.LinkColor = Sea;
			At(confirmSize, 177, 603, 143, 27);
			confirmSize.LinkClicked += async (s, e) => await SetPaper();
			// A source that isn't an https link is studio text and is shown in a message box. An
			// https source opens in the browser, and an empty source opens a web search for the
			// country's photo dimensions.
			source.LinkClicked += (s, e) =>
			{
				try
				{
					if (country.Source.Length > 0 && !country.Source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					{
						MessageBox.Show(this, country.Source, "Studio reference for " + country.Name);
						return;
					}
					string url = country.Source.Length > 0 ? country.Source
						: "https://www.bing.com/search?q=" + Uri.EscapeDataString(country.Name
						+ " passport issuing authority paper photograph dimensions");
					Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
				}
				catch (Exception ex) { Message(ex.Message); }
			};
			var catalogue = new LinkLabel { Text = "Country catalogue…", LinkColor = Sea };
			At(catalogue, 0, 636, 160, 25); catalogue.LinkClicked += async (s, e) => await Browse();
			var downloads = new LinkLabel { Text = "Open Downloads", LinkColor = Sea }; At(downloads, 174, 636, 144, 25);
			downloads.LinkClicked += (s, e) => Process.Start(new ProcessStartInfo(Files.Downloads()) { UseShellExecute = true });

			// Printers load after the window is shown, so the form appears without waiting for the
			// queue list.
			Shown += async (s, e) => { await LoadPrinters(); };
			// Closing is refused while a load or run is in progress.
			FormClosing += (s, e) => { if (busy) { e.Cancel = true; Message("Finishing the current job…"); } };
			FormClosed += (s, e) => { if (display != null) display.Dispose(); if (photo != null) photo.Dispose(); };
			AllowDrop = true;
			// Drops are accepted only while idle, and only a single dropped file is loaded.
			DragEnter += (s, e) => { if (!busy && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
			DragDrop += async (s, e) =>
			{
				var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
				if (!busy && paths != null && paths.Length == 1) await LoadPhoto(paths[0]);
			};
			RefreshState();
		}

		/// <summary>
		/// Queue names are read on a background thread, and the form may close meanwhile, hence the
		/// disposed checks. The saved printer is restored if it is still listed; otherwise a lone
		/// queue is selected automatically and several leave none chosen. Read errors land in the
		/// catch, and finally always releases locked.
		/// </summary>
		async Task LoadPrinters()
		{
				try
				{
					string[] queues = await Task.Run<string[]>(() => PrinterJob.Names());
					if (IsDisposed || Disposing) return;
					locked = true;
					printers.Items.AddRange(queues);
					string choice = File.Exists(LocalPrinterFile) ? File.ReadAllText(LocalPrinterFile) : "";
					if (queues.Contains(choice))
						printers.SelectedItem = choice;
					else if (queues.Length == 1)
						printers.SelectedIndex = 0;
				}
				catch (Exception ex)
				{
					if (!IsDisposed && !Disposing) Message("Printer list unavailable. " + ex.Message);
				}
				finally
				{
					locked = false;
					if (!IsDisposed && !Disposing) RefreshState();
				}
		}

		void Message(string text) { state.Text = text; }

		/// <summary>
		/// With an empty search the six shortcut countries show. Otherwise the first six search
		/// results fill the buttons and unused ones are hidden; two results, for example, leave
		/// buttons 2 to 5 hidden. The current country's button is highlighted.
		/// </summary>
		void Filter()
		{
			Country[] visible = string.IsNullOrWhiteSpace(search.Text)
				? shortcuts.Select(code => catalog.First(c => c.Code == code)).ToArray()
				: World.Search(catalog, search.Text).Take(countries.Length).ToArray();
			for (int i = 0; i < countries.Length; i++)
			{
				var b = countries[i]; b.Visible = i < visible.Length;
				if (i < visible.Length)
				{
					b.Tag = visible[i]; b.Text = visible[i].Name;
					bool selected = visible[i].Code == country.Code;
					b.ForeColor = selected ? Color.White : Ink; b.BackColor = selected ? Sea : Color.White;
				}
			}
		}

		/// <summary>
		/// The catalog is reloaded after the chooser closes whether or not a country was picked,
		/// and the pick is looked up again by code so the selected instance comes from the fresh
		/// catalog.
		/// </summary>
		async Task Browse()
		{
			if (busy) return;
			var chosen = Presets.Choose(this);
			catalog = Presets.Catalog(); Filter();
			if (chosen != null)
				await ChooseCountry(catalog.First(c => c.Code == chosen.Code));
		}

		/// <summary>
		/// Runs only for a country without a confirmed size or on the reference route; a null
		/// result from Configure means nothing changed. A shop-route result is swapped for the
		/// stored catalog entry, and revision is bumped so the new size is not treated as a repeat
		/// print.
		/// </summary>
		async Task SetPaper()
		{
			if (busy || (country.Sized && country.Route != "reference")) return;
			var updated = Presets.Configure(this, country, photo);
			if (updated == null) return;
			if (updated.Route == "shop")
			{
				catalog = Presets.Catalog();
				updated = catalog.First(c => c.Code == updated.Code);
			}
			revision++;
			await ChooseCountry(updated, true);
		}

		/// <summary>
		/// With a license already installed the user must agree before replacing it. Read or
		/// install failures show in the status line, and RefreshState updates the button caption
		/// either way.
		/// </summary>
		void ActivateLicense()
		{
			string installed = ShopLicense.Installed();
			if (installed != null && MessageBox.Show(this, "Licensed to " + installed
				+ ". Install a different shop license?", "Shop license", MessageBoxButtons.YesNo) != DialogResult.Yes)
				return;
			using (var dialog = new OpenFileDialog { Filter = "Scenic shop license|*.sceniclicense",
				Title = "Activate this shop", InitialDirectory = Files.Downloads() })
			{
				if (dialog.ShowDialog(this) != DialogResult.OK)
					return;
				try
				{
					ShopLicense.Install(ShopLicense.Read(dialog.FileName));
					Message("Activated for " + ShopLicense.Installed() + ".");
				}
				catch (Exception ex) { Message(ex.Message); }
				RefreshState();
			}
		}

		/// <summary>
		/// An unknown code leaves the current country unchanged, and the ready message appears only
		/// once the photo loaded and the sheet built without a crop problem.
		/// </summary>
		internal async Task RestorePreview(string code, string path)
		{
			var chosen = catalog.FirstOrDefault(c => c.Matches(code));
			if (chosen != null) country = chosen;
			await LoadPhoto(path);
			if (photo != null && chosen != null && chosen.Sized && cropProblem.Length == 0) Message("Preview ready for " + chosen.Name + ".");
		}

		async Task ChoosePhoto()
		{
			if (busy) return;
			using (var dialog = new OpenFileDialog())
			{
				dialog.Filter = "Portraits|*.jpg;*.jpeg;*.png;*.tif;*.tiff";
				dialog.Title = "Select a customer portrait";
				dialog.InitialDirectory = Files.Downloads();
				if (dialog.ShowDialog(this) == DialogResult.OK) await LoadPhoto(dialog.FileName);
			}
		}

		/// <summary>
		/// A failed face detection leaves an empty face list instead of failing the load. A failed
		/// open leaves the previous photo in place, because the old photo is disposed only after
		/// the new one exists. A job-route country is reset to its catalog entry of the same code
		/// when the photo is replaced.
		/// </summary>
		async Task LoadPhoto(string path)
		{
			if (busy) return;
			busy = true; RefreshState(); Message("Opening portrait and finding the face…");
			try
			{
				var next = await Task.Run<Photo>(() => { var p = new Photo(path); try { p.Faces = Faces.Detect(p.Image); } catch (Exception) { p.Faces = new RectangleF[0]; } return p; });
				if (photo != null) { photo.Dispose(); if (country.Route == "job") country = catalog.First(c => c.Code == country.Code); }
				photo = next; revision++; marking = false; file.Text = Path.GetFileName(path);
				// Rebuild runs before the message so cropProblem reflects the new photo.
				Rebuild();
				Message(cropProblem.Length == 0 ? "Choose a country or type its name and press Enter."
					: cropProblem);
			}
			catch (Exception ex) { Message("Could not open this portrait. " + ex.Message); }
			finally { busy = false; RefreshState(); }
		}

		/// <summary>
		/// The checks run in order: unconfirmed size (opening setup when a photo is loaded on the
		/// setup route), no photo, crop problem, review required, then quick print. Quick print
		/// passes explicitButton false, so clicking the same shortcut twice sends once and then
		/// only reports the earlier attempt.
		/// </summary>
		async Task ChooseCountry(Country c, bool afterSetup = false)
		{
			if (busy) return;
			country = c; search.Clear(); marking = false; Rebuild(); RefreshState();
			if (!c.Sized) Message(c.Route == "setup"
				? "Confirm the photo dimensions for " + c.Name + "."
				: c.Note);
			if (!c.Sized)
			{
				if (photo != null && c.Route == "setup") await SetPaper();
			}
			else if (photo == null) Message("Choose a portrait for " + c.Name + ".");
			else if (cropProblem.Length != 0) Message(cropProblem);
			else if (c.ReviewFirst || afterSetup) Message("Review the paper instructions and sheet, then click Print.");
			else if (quick.Checked) await Run(true, false);
			else Message("Sheet ready for " + c.Name + ".");
		}

		/// <summary>
		/// Clearing both marks and cropProblem puts the preview back on the raw photo (see
		/// PaintPreview) until the two clicks are made.
		/// </summary>
		void BeginMarks()
		{
			if (photo == null || busy) return;
			photo.Crown = null; photo.Chin = null; marking = true; revision++; cropProblem = ""; RefreshState();
			Message("Click the top of the head in the portrait."); preview.Invalidate();
		}

		/// <summary>
		/// Scales the image uniformly into the preview less a 16 pixel margin and centres it. For a
		/// 400×300 preview and a 1000×1500 image: area 368×268, scale 0.1787, result 178×268 at
		/// (111, 16). Math.Max keeps tiny previews at least one pixel.
		/// </summary>
		Rectangle Fit(Size s)
		{
			var area = preview.ClientRectangle; area.Inflate(-16, -16);
			double scale = Math.Min((double)area.Width / s.Width, (double)area.Height / s.Height);
			int w = Math.Max(1, (int)(s.Width * scale)), h = Math.Max(1, (int)(s.Height * scale));
			return new Rectangle((preview.Width - w) / 2, (preview.Height - h) / 2, w, h);
		}

		/// <summary>
		/// Inverts Fit to turn a click into image pixels; with the rectangle above, a click at X
		/// 200 maps to (200 − 111) × 1000 / 178 ≈ 500. The first click sets the crown and the
		/// second sets the chin, ends marking and rebuilds the sheet.
		/// </summary>
		void Mark(object sender, MouseEventArgs e)
		{
			if (!marking || photo == null || busy) return;
			var r = Fit(photo.Image.Size);
			if (!r.Contains(e.Location)) return;
			var p = new PointF((float)(e.X - r.X) * photo.Image.Width / r.Width,
				(float)(e.Y - r.Y) * photo.Image.Height / r.Height);
			if (!photo.Crown.HasValue) { photo.Crown = p; Message("Now click the bottom of the chin."); }
			else { photo.Chin = p; marking = false; Rebuild(); RefreshState();
				Message(cropProblem.Length == 0 ? "Crop ready. Review the sheet, then print." : cropProblem); }
			preview.Invalidate();
		}

		void PaintPreview(object sender, PaintEventArgs e)
		{
			// The raw photo is drawn while marking or when no sheet was built, so crown
			// coordinates map directly onto it.
			Image image = photo == null ? null : marking || display == null ? photo.Image : display;
			if (image == null)
			{
				var area = preview.ClientRectangle;
				using (var f = new Font("Segoe UI", 14))
				using (var brush = new SolidBrush(Muted))
				using (var format = new StringFormat { Alignment = StringAlignment.Center,
					LineAlignment = StringAlignment.Center })
					e.Graphics.DrawString("Choose or drop a portrait here", f, brush, area, format);
				return;
			}
			Rectangle target = Fit(image.Size);
			e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
			e.Graphics.DrawImage(image, target);
			if (marking && photo.Crown.HasValue)
			{
				float x = target.X + photo.Crown.Value.X * target.Width / image.Width;
				float y = target.Y + photo.Crown.Value.Y * target.Height / image.Height;
				using (var pen = new Pen(Color.Gold, 3)) e.Graphics.DrawEllipse(pen, x - 6, y - 6, 12, 12);
			}
		}

		/// <summary>
		/// Disposes the previous preview bitmap before replacing it; the form owns this bitmap.
		/// </summary>
		void SetDisplay(Bitmap next) { if (display != null) display.Dispose(); display = next; preview.Invalidate(); }

		/// <summary>
		/// A new build makes any earlier run's layout stale, so it is cleared. The layout is
		/// estimated on the standard area, and any exception from arranging, cropping or composing
		/// becomes cropProblem with an empty preview.
		/// </summary>
		void Rebuild()
		{
			actualLayout = null; cropProblem = "";
			if (photo == null || !country.Sized) { SetDisplay(null); return; }
			try { Layout layout = Scenic.Passports.Layout.Arrange(country, Imaging.StandardArea); using (Bitmap tile = Tile()) SetDisplay(Imaging.Sheet(tile, layout)); }
			catch (Exception ex) { cropProblem = ex.Message; SetDisplay(null); }
		}

		Bitmap Tile()
		{
			// Cuts the photo's crop for the country and scales it to the country's width and
			// height converted to pixels by Imaging.Px.
			return Imaging.Scale(photo.Image, photo.Crop(country), new Size(Imaging.Px(country.Width), Imaging.Px(country.Height)));
		}

		void RefreshState()
		{
			// actualLayout is used after a run. Otherwise the layout is estimated from the
			// standard area, and a size that no layout fits has none.
			Layout layout = null;
			try { if (country.Sized) layout = actualLayout ?? Scenic.Passports.Layout.Arrange(country, Imaging.StandardArea); }
			catch (InvalidOperationException) { }
			// The title falls back to "Portrait" whenever no sheet could be laid out.
			title.Text = marking ? "Frame the portrait" : (cropProblem.Length > 0 || layout == null ? "Portrait" : "Sheet preview");
			confirmSize.Visible = country.Route == "reference";
			source.Width = confirmSize.Visible ? 173 : 300;
			note.Text = country.Note;
			source.Text = country.Route == "reference" ? "Photo service reference"
				: country.Source.Length == 0 ? "Find the issuing office…" : country.Source.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
				? "Issuing office requirements" : "View studio reference";
			// With a layout the line ends with the counts, for example "6 per sheet × 1 sheet";
			// the plural s is added only when there are several sheets.
			meta.Text = layout == null
				? country.Name + "   •   " + (country.HasDimensions ? country.Dimensions + "   •   " : "") + country.Status
				: country.Name + "   •   " + country.Dimensions + "   •   " + layout.Tiles.Count
					+ " per sheet × " + layout.Sheets + " sheet" + (layout.Sheets == 1 ? "" : "s");
			Filter(); controls.Enabled = !busy; license.Enabled = !busy;
			license.Text = ShopLicense.Installed() == null ? "Activate shop" : "Shop license";
			bool can = country.Sized && photo != null && !marking && cropProblem.Length == 0;
			// Print stays enabled for an unconfirmed size so it can open setup. A confirmed size
			// needs a buildable sheet and a selected printer.
			print.Enabled = !country.Sized || (can && printers.SelectedIndex >= 0);
			save.Enabled = can; crop.Enabled = country.Sized && photo != null;
			print.Text = busy ? "Working…"
				: (!country.Sized ? (country.Route == "setup"
					? "Set photo dimensions…" : "Set an alternate paper route…")
				: "Print " + country.Quantity + " photos");
		}

		/// <summary>
		/// Steps run in order: guards, license check (which may open activation), printer choice,
		/// route confirmation, duplicate check, then the background job. An early return at any
		/// step leaves busy unset.
		/// </summary>
		async Task Run(bool dispatch, bool explicitButton)
		{
			if (busy || photo == null || marking || !country.Sized) return;
			if (ShopLicense.Installed() == null)
			{
				Message("Preview mode. Activate a shop license to print or export.");
				ActivateLicense();
				if (ShopLicense.Installed() == null) return;
			}
			string queue = printers.Text;
			if (dispatch && printers.SelectedIndex < 0)
			{
				Message("Select your 4 × 6 photo printer, then click Print.");
				printers.Focus(); return;
			}
			if (country.ReviewFirst && (dispatch || country.Route == "reference"))
			{
				// For these four codes, and for GR, a print sent to a queue whose name contains
				// L18050 is refused with a message; saving JPEGs is still allowed.
				bool dyeOnly = country.Code == "AU" || country.Code == "CC" || country.Code == "CX" || country.Code == "NF";
				if (dispatch && (dyeOnly || country.Code == "GR")
					&& queue.IndexOf("L18050", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					Message(dyeOnly
						? "Australia requires dye-sublimation prints. Save the JPEGs for a dye-sublimation printer."
						: "This Greek consular paper route requires a photographic lab print. Save the JPEGs for the lab.");
					return;
				}
				if (MessageBox.Show(this, country.Name + " · " + country.Dimensions + "\n\n" + country.Note + (country.Route == "reference"
					? "\n\nHas the receiving office confirmed these dimensions for this application?"
					: "\n\nDoes this print job meet these conditions?"), "Confirm " + country.Name + " paper route",
					MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
			}
			// The key joins revision, code, size, route and queue; at revision 3 a KE job begins
			// "3|KE|". Changing any part allows an unprompted print.
			string key = revision + "|" + country.Code + "|" + country.Width + "x" + country.Height + "|"
				+ country.Route + "|" + queue;
			// A repeated key prompts for confirmation only when Print was clicked; a quick print
			// from a country click is refused outright.
			if (dispatch && lastSubmit == key
				&& (!explicitButton || MessageBox.Show(this, "Send another set of " + country.Quantity + " photos to " + queue + "?", "Print another set",
					MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes))
			{ Message("This set was already sent or attempted. Use Print for an intentional reprint."); return; }
			busy = true; RefreshState();
			Message(dispatch ? "Checking the physical sheet and sending to " + queue
				+ "…" : "Saving two JPEGs to Downloads…");
			try
			{
				var result = await Task.Run<Tuple<string, Bitmap, Layout>>(() =>
				{
					// A printer job is opened only when dispatching. Ready runs before arranging
					// so the layout can use the printer's safe area; saving uses the standard
					// area.
					using (IPhotoPrinter job = dispatch ? openPrinter(queue) : null)
					{
						if (job != null) job.Ready();
						Layout layout = Scenic.Passports.Layout.Arrange(country, job == null ? Imaging.StandardArea : job.Safe);
						using (Bitmap tile = Tile())
						using (Bitmap sheet = Imaging.Sheet(tile, layout))
						{
							// Tile rectangles are part of the export key, so a different layout
							// exports again even when the job key matches.
							string exportKey = key + "|" + string.Join(";", layout.Tiles.Select(r => r.ToString()));
							if (job != null) job.Proof(sheet, layout);
							// Export is skipped when the key matches and every earlier file still
							// exists.
							if (lastExportKey != exportKey || lastFiles == null || !lastFiles.All(File.Exists))
							{
								lastFiles = Files.Export(exportDirectory,
									Path.GetFileNameWithoutExtension(photo.PathName) + " - " + country.Code + " passport",
									Imaging.Jpeg(tile), Imaging.Jpeg(sheet));
								lastExportKey = exportKey;
							}
							string status = "Individual photo and sheet saved in Downloads.";
							if (job != null)
							{
								try { status = job.Send("Scenic Passport • " + country.Code + " • " + country.Quantity + " photos"); }
								finally { if (job.Attempted) lastSubmit = key; }
							}
							// The sheet is disposed when the using block ends, so a new bitmap
							// goes back to the UI thread for display.
							return Tuple.Create(status, new Bitmap(sheet), layout);
						}
					}
				});
				// Storing the run's layout lets RefreshState show the tile and sheet counts for
				// the real printer area.
				actualLayout = result.Item3; SetDisplay(result.Item2); Message(result.Item1);
			}
			catch (Exception ex) { Message(ex.Message + (dispatch && lastSubmit == key ? " Check the queue before reprinting." : "")); }
			finally { busy = false; RefreshState(); }
		}
	}
}
