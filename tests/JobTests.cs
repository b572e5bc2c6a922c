/*
 * Runs the workbench and its helpers through xUnit: previewing a portrait on a real message loop,
 * ranked country search, licence refusal, JPEG export, print layout and a shop preset round trip
 * through both dialogs. Portraits are drawn into a fresh temporary folder, as a light grey
 * background with or without a skin-toned ellipse. Private workbench state is read by field name
 * through reflection. The preset test removes the preset it stores, leaving the shared data folder
 * as it found it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Scenic.Passports;
using Xunit;

// The tests share the shop data folder (XDG_DATA_HOME in the test command), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
	static string Folder()
	{
		// A new GUID on each call gives every test its own folder.
		string path = Path.Combine(Path.GetTempPath(), "scenic-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(path); return path;
	}

	// A 600 × 800 portrait: a skin-toned head 300 px tall on a light background, or the background alone.
	static string Portrait(string folder, bool face)
	{
		string path = Path.Combine(folder, face ? "customer.png" : "blank.png");
		using (var bitmap = new Bitmap(600, 800))
		using (var g = Graphics.FromImage(bitmap))
		{
			g.Clear(Color.FromArgb(240, 240, 240));
			// The ellipse spans x 190 to 410 and y 250 to 550. It is 220 wide and 300 tall, about
			// π × 110 × 150 ≈ 51 800 px or 11 percent of the 480 000 px image.
			if (face) using (var skin = new SolidBrush(Color.FromArgb(224, 172, 140))) g.FillEllipse(skin, 190, 250, 220, 300);
			bitmap.Save(path, ImageFormat.Png);
		}
		return path;
	}

	static T Field<T>(object owner, string name)
	{
		// A renamed field makes GetField return null, and the GetValue call then throws a
		// NullReferenceException.
		return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
	}

	[Fact]
	public void StartPreviewsAPortraitAndAsksForMarksWithoutAFace()
	{
		string folder = Folder(), face = Portrait(folder, true), blank = Portrait(folder, false);
		string[] states = new string[2]; bool[] built = new bool[2];
		using (var bench = new Workbench(q => new PrinterJob(q), folder, folder))
		{
			// As Main joins it: the preview starts once the window shows, on the window's own message loop.
			bench.Shown += async (s, e) =>
			{
				try
				{
					await bench.RestorePreview("KE", face);
					states[0] = Field<Label>(bench, "state").Text; built[0] = Field<Bitmap>(bench, "display") != null;
					await bench.RestorePreview("KE", blank);
					states[1] = Field<Label>(bench, "state").Text; built[1] = Field<Bitmap>(bench, "display") != null;
				}
				finally { bench.Close(); }
			};
			// Run supplies the message loop the awaits resume on. It returns once the handler
			// closes the form, so the assertions see the recorded values.
			Application.Run(bench);
		}
		// The blank portrait yields no face, so the status asks for manual marks and no display
		// bitmap is built.
		Assert.Equal(new[] { "Preview ready for Kenya.", "Choose Adjust crop, then click the top of the head and the chin." }, states);
		Assert.Equal(new[] { true, false }, built);
	}

	[Fact]
	public void CatalogueLoadsPresetsAndSearchesByRank()
	{
		foreach (string code in new[] { "KE", "US", "GB", "CA", "ZA", "CN", "AU", "CC", "CX", "NF", "GR" })
			Assert.Contains(World.All, c => c.Code == code);
		// The catalogue holds exactly 17 countries, so adding one means changing this count.
		Assert.Equal(17, World.All.Length);
		var britain = World.All.Single(c => c.Code == "GB");
		Assert.Equal(new[] { 35, 45, 31.5 }, new[] { britain.Width, britain.Height, britain.Head });
		Assert.True(britain.Matches("Scotland") && britain.Matches("UK"));
		Assert.All(World.All.Where(c => new[] { "AU", "CC", "CX", "NF", "GR" }.Contains(c.Code)), c => Assert.True(c.ReviewFirst));
		// Greece's code is exact and Great Britain a prefix; Germany starts with "ger" and Nigeria contains it.
		Assert.Equal(new[] { "GR", "GB" }, World.Search(World.All, "gr").Select(c => c.Code));
		Assert.Equal(new[] { "DE", "NG" }, World.Search(World.All, "ger").Select(c => c.Code));
		// The extra word "passport" still leaves Kenya as the only result.
		Assert.Equal("KE", World.Search(World.All, "kenya passport").Single().Code);
	}

	[Fact]
	public void LicenceRefusesWrongFormatAndBadSignature()
	{
		string shop = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Corner Studio"));
		string wrong = "SCENIC-PASSPORT-SHOP-0\n" + shop + "\n" + Guid.NewGuid().ToString("N") + "\nAAAA";
		string forged = ShopLicense.Format + "\n" + shop + "\n" + Guid.NewGuid().ToString("N") + "\n" + Convert.ToBase64String(new byte[256]);
		Assert.Equal("Unrecognised shop license.", Assert.Throws<InvalidDataException>(() => ShopLicense.Install(wrong)).Message);
		Assert.Equal("The license signature is invalid.", Assert.Throws<InvalidDataException>(() => ShopLicense.Install(forged)).Message);
		// Neither refused licence is stored, so Installed still finds none.
		Assert.Null(ShopLicense.Installed());
	}

	[Fact]
	public void ExportWritesTwoJpegsAt300Dpi()
	{
		string folder = Folder();
		Country kenya = World.All.Single(c => c.Code == "KE");
		using (var portrait = new Bitmap(Portrait(folder, true)))
		using (Bitmap tile = Imaging.Scale(portrait, new RectangleF(100, 200, 400, 520), new Size(Imaging.Px(kenya.Width), Imaging.Px(kenya.Height))))
		using (Bitmap sheet = Imaging.Sheet(tile, Layout.Arrange(kenya, Imaging.StandardArea)))
		{
			// The files go to a Downloads folder inside the test folder, not Files.Downloads().
			// Their names differ only by the " sheet" suffix that Export adds.
			string[] files = Files.Export(Path.Combine(folder, "Downloads"), "customer - KE passport", Imaging.Jpeg(tile), Imaging.Jpeg(sheet));
			Assert.Equal(2, files.Distinct().Count());
			foreach (string path in files)
			{
				// Each file must be non-empty and at most 200 000 bytes. The resolution check
				// shows that the 300 dpi setting survives in the saved JPEG.
				Assert.InRange(new FileInfo(path).Length, 1, 200000);
				using (var image = Image.FromFile(path)) Assert.Equal(300, image.HorizontalResolution, 1);
			}
		}
	}

	[Fact]
	public void PrintingRefusesAGoneQueueAndArrangesBySize()
	{
		using (var job = new PrinterJob("no such queue"))
			Assert.Equal("The printer no such queue is not available. Choose another printer.", Assert.Throws<InvalidOperationException>(() => job.Ready()).Message);
		Layout eight = Layout.Arrange(World.All.Single(c => c.Code == "KE"), Imaging.StandardArea), four = Layout.Arrange(World.All.Single(c => c.Code == "GB"), Imaging.StandardArea),
			two = Layout.Arrange(World.All.Single(c => c.Code == "US"), Imaging.StandardArea);
		// Four 2 × 2 inch tiles are too tall for the sheet, so the order falls back to two a sheet on two sheets.
		Assert.Equal(new[] { 8, 1, 4, 1, 2, 2 }, new[] { eight.Tiles.Count, eight.Sheets, four.Tiles.Count, four.Sheets, two.Tiles.Count, two.Sheets });
		// At 3 sheet pixels per 1/100 inch, 400 × 400 px is about 1.33 inches square, which leaves
		// no room for the Greek size.
		Assert.Equal("The printer margins leave too little room for this size.",
			Assert.Throws<InvalidOperationException>(() => Layout.Arrange(World.All.Single(c => c.Code == "GR"), new Rectangle(0, 0, 400, 400))).Message);
	}

	[Fact]
	public void ShopPresetRoundTripsThroughTheDialogs()
	{
		Country tuvalu = World.All.Single(c => c.Code == "TV");
		string folder = Folder(), face = Portrait(folder, true), state = null;
		using (var paper = new PaperDialog(tuvalu, null))
		{
			// The size the dialog offers for a 600 × 800 px portrait at 96 dpi, too large for the sheet.
			paper.Show(); paper.width.Text = "158.8"; paper.height.Text = "211.7"; paper.head.Text = "211.7";
			paper.ok.PerformClick();
			Assert.Equal("The head height must be less than the photo height.", paper.problem.Text);
			Assert.Null(paper.Result);
			// The second click passes because 32 is below 211.7. The checked box makes Accept
			// write the preset file.
			paper.head.Text = "32"; paper.keep.Checked = true; paper.ok.PerformClick();
			Assert.Equal("shop", paper.Result.Route);
		}
		// The stored millimetres come back exactly through the "R" format in presets.tsv.
		Country kept = Presets.Catalog().Single(c => c.Code == "TV");
		Assert.Equal(new object[] { "shop", 158.8, 211.7, 32.0 }, new object[] { kept.Route, kept.Width, kept.Height, kept.Head });
		// A kept size that no layout fits is shown as a crop problem, and the window stays usable.
		using (var bench = new Workbench(q => new PrinterJob(q), folder, folder))
		{
			bench.Shown += async (s, e) =>
			{
				// The layout exception's message ends up in the state label instead of escaping
				// the Shown handler.
				try { await bench.RestorePreview("TV", face); state = Field<Label>(bench, "state").Text; }
				finally { bench.Dispose(); }
			};
			Application.Run(bench);
		}
		Assert.Equal("The printer margins leave too little room for this size.", state);
		using (var catalogue = new CatalogDialog())
		{
			catalogue.Show(); catalogue.search.Text = "Tuvalu"; catalogue.list.Items[0].Selected = true;
			catalogue.remove.PerformClick();
			// Removing the preset re-reads the catalogue, and the reselected Tuvalu row now
			// carries the world entry's route.
			Assert.Equal("setup", catalogue.Chosen.Route);
		}
		// Assert.Same holds because Catalog returns World.All's own instance once no preset
		// remains for the code.
		Assert.Same(tuvalu, Presets.Catalog().Single(c => c.Code == "TV"));
	}
}
