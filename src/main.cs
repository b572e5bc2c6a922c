/*
 * Builds passport photo prints. A signed shop license gates the studio, and a country catalogue
 * supplies each photo size. ShopLicense checks a four-line license against embedded RSA keys and
 * installs it under local application data. World merges the built-in Country list with two
 * embedded tab-separated resources and searches the result. Photo turns crown and chin marks, or
 * one detected face, into a crop for a Country; Layout places copies on a sheet; Imaging scales
 * the crop, draws the sheet and writes a size-capped JPEG.
 */
namespace Scenic.Passports {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Drawing.Printing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Windows.Forms;

    internal static class ShopLicense {
        /// <summary>
        /// Folder that holds shop.license. Install creates it on demand, and Installed treats a
        /// missing file as no license.
        /// </summary>
        public static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Scenic Photo Alvatia", "Passport Studio");
        public static string Key {
            get { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("issuer.xml")) using (var r = new StreamReader(s)) return r.ReadToEnd().Trim(); }
        }
        public const string Product = "Scenic Passport Studio";
        public const string Format = "SCENIC-PASSPORT-SHOP-1";
        /// <summary>
        /// Returns the verified shop name, or null when the file is missing or any read or check
        /// fails, so no exception escapes from here.
        /// </summary>
        public static string Installed() { string path = Path.Combine(Data, "shop.license"); try { return File.Exists(path) ? Verify(Read(path)) : null; } catch (Exception) { return null; } }
        /// <summary>
        /// Checks the size on disk before reading, so an oversized file is rejected without loading
        /// it; the limit matches the one in Verify.
        /// </summary>
        public static string Read(string file) { if (new FileInfo(file).Length > 12000) throw new InvalidDataException("Choose a valid .sceniclicense file."); return File.ReadAllText(file); }
        public static void Install(string text) {
            // Verifies before touching disk, so an invalid license never replaces a working one;
            // the random suffix keeps concurrent installs from sharing a temporary file.
            Verify(text); Directory.CreateDirectory(Data); string final = Path.Combine(Data, "shop.license"), temporary = final + "." + Guid.NewGuid().ToString("N");
            // Writing a temporary file and then replacing or moving it leaves shop.license holding
            // the whole old or the whole new text; the finally block removes the temporary file if
            // a step failed before it was renamed.
            try { File.WriteAllText(temporary, text); if (File.Exists(final)) File.Replace(temporary, final, null); else File.Move(temporary, final); } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Expects exactly four lines: the format tag, the shop name in base64, a GUID in 32-digit
        /// form, and a base64 RSA signature over the first three lines joined by single newlines.
        /// Returns the decoded shop name.
        /// </summary>
        public static string Verify(string content) {
            if (content == null || content.Length > 12000) throw new InvalidDataException("Choose a Scenic Passport Studio shop license.");
            // Trimming and stripping carriage returns lets files with Windows line endings or a
            // trailing newline rebuild the same signed payload.
            string[] lines = content.Trim().Split('\n').Select(x => x.TrimEnd('\r')).ToArray(); Guid licenceID;
            if (lines.Length != 4 || lines[0] != Format || !Guid.TryParseExact(lines[2], "N", out licenceID)) throw new InvalidDataException("Unrecognised shop license.");
            byte[] payload = Encoding.UTF8.GetBytes(string.Join("\n", lines.Take(3))), signature = Convert.FromBase64String(lines[3]); bool valid = false;
            // Either embedded public key is accepted; the loop stops at the first whose SHA-256
            // signature check passes. Malformed base64 throws from the conversion instead of the
            // messages here.
            foreach (string resource in new[] { "issuer.xml", "online-issuer.xml" }) {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                using (var r = new StreamReader(s))
                using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(r.ReadToEnd()); if (rsa.VerifyData(payload, "SHA256", signature)) { valid = true; break; } }
            }
            if (!valid) throw new InvalidDataException("The license signature is invalid.");
            // The decoder throws on invalid UTF-8, so a damaged name fails instead of gaining
            // replacement characters.
            string shop = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(lines[1]));
            if (shop.Trim() != shop || shop.Length < 1 || shop.Length > 100 || shop.Any(char.IsControl)) throw new InvalidDataException("Invalid shop name.");
            return shop;
        }
    }

    internal static class World {
        public static readonly Country[] All = Load();
        /// <summary>
        /// Yields non-empty lines split on tabs lazily; the stream stays open until enumeration
        /// ends, and a row with the wrong field count throws.
        /// </summary>
        private static IEnumerable<string[]> Rows(string resource, int fields) {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true)) {
                string line; while ((line = reader.ReadLine()) != null) { if (line.Length == 0) continue;
                    string[] row = line.Split('\t'); if (row.Length != fields) throw new InvalidDataException("Invalid passport catalogue record in " + resource); yield return row; }
            }
        }
        /// <summary>
        /// Invariant culture makes decimal points in the resources parse the same under any system
        /// locale.
        /// </summary>
        private static double Number(string v) { return double.Parse(v, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Each world.tsv code must resolve to a built-in Country, which gains that row's alias, or
        /// to a rules.tsv row supplying route, size, head, top, source and note with a fixed
        /// quantity of 4. Every rules row must be consumed once; a rules row for a built-in code
        /// stays unused and fails the final check.
        /// </summary>
        private static Country[] Load() {
            // ToDictionary throws on a repeated code in rules.tsv.
            var rules = Rows("rules.tsv", 8).ToDictionary(a => a[0]);
            var existing = Country.All.ToDictionary(c => c.Code);
            var list = new List<Country>();
            foreach (string[] r in Rows("world.tsv", 3)) {
                string code = r[0], name = r[1], alias = r[2]; Country c; string[] m;
                if (existing.TryGetValue(code, out c)) { c = c.WithAliases(c.Aliases + "|" + alias); }
                else if (rules.TryGetValue(code, out m)) { c = new Country(name, code, alias, Number(m[2]), Number(m[3]), Number(m[4]), 4, m[7], m[6], m[1], Number(m[5])); rules.Remove(code); }
                else throw new InvalidDataException("Missing passport application route for " + code);
                list.Add(c);
            }
            // Rejects a code listed twice in world.tsv and any rules row no world.tsv row
            // consumed.
            if (list.Select(c => c.Code).Distinct().Count() != list.Count || rules.Count != 0) throw new InvalidDataException("Country catalogue codes are inconsistent.");
            return list.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }
        /// <summary>
        /// Drops the word "passport" in any case and collapses spaces and tabs, so "Kenya passport"
        /// searches for "Kenya"; null gives an empty query.
        /// </summary>
        public static string Query(string input) { string[] terms = (input ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries); return string.Join(" ", terms.Where(w => !string.Equals(w, "passport", StringComparison.OrdinalIgnoreCase))); }
        /// <summary>
        /// An empty query returns every country. Otherwise a country matches when its name, code or
        /// any alias contains the query, ranked exact key first, then prefix, then other
        /// substrings; OrderBy is stable, so name order holds within each rank. For "uk", the alias
        /// UK matches exactly and ranks 0.
        /// </summary>
        public static Country[] Search(IEnumerable<Country> countries, string input) {
            string q = Country.Normalize(Query(input)); if (q.Length == 0) return countries.ToArray();
            return countries.Select(c => new { Country = c, Keys = (c.Name + "|" + c.Code + "|" + c.Aliases).Split('|').Select(Country.Normalize).ToArray() })
                .Where(m => m.Keys.Any(k => k.Contains(q))).OrderBy(m => m.Keys.Contains(q) ? 0 : m.Keys.Any(k => k.StartsWith(q, StringComparison.Ordinal)) ? 1 : 2).Select(m => m.Country).ToArray();
        }
    }

    internal sealed class Country {
        public readonly string Name, Code, Aliases, Note, Source, Route;
        /// <summary>
        /// Head is the target crown-to-chin height in millimetres; Top, when positive, is the gap
        /// from the crop's top edge to the crown.
        /// </summary>
        public readonly double Width, Height, Head, Top;
        public readonly int Quantity;
        public bool HasDimensions { get { return Width > 0 && Height > 0; } }
        /// <summary>
        /// Only presets with dimensions and a route other than "external" can be cropped or laid
        /// out; RequireSize enforces this.
        /// </summary>
        public bool Sized { get { return HasDimensions && Route != "external"; } }
        public string Dimensions { get { return HasDimensions ? Width + " × " + Height + " mm" : ""; } }
        internal Country(string name, string code, string aliases, double width, double height, double head, int quantity, string note, string source, string route = "paper", double top = 0) {
            Name = name; Code = code; Aliases = aliases; Width = width; Height = height; Head = head; Quantity = quantity; Note = note; Source = source; Route = route; Top = top;
        }
        public bool ReviewFirst { get { return Route == "review" || Route == "reference"; } }
        public string Status {
            get {
                // Unlisted routes reach the default: "review" gives "Check application route",
                // anything else, including the default "paper", gives "Paper preset".
                switch (Route) { case "shop": return "Shop preset"; case "job": return "Prepared photo"; case "capture": return "Enrolment guidance"; case "issuer": return "Choose passport issuer"; case "external": return "Separate production required"; case "setup": return "Confirm photo dimensions"; case "reference": return "Confirm reference size"; default: return ReviewFirst ? "Check application route" : "Paper preset"; }
            }
        }
        public void RequireSize() { if (!Sized) throw new InvalidOperationException("Choose a confirmed paper size for " + Name + "."); }
        /// <summary>
        /// Returns a copy because every field is readonly; World.Load uses it to add catalogue
        /// aliases.
        /// </summary>
        public Country WithAliases(string aliases) { return new Country(Name, Code, aliases, Width, Height, Head, Quantity, Note, Source, Route, Top); }
        public override string ToString() { return Name; }
        /// <summary>
        /// Compares whole normalised keys, unlike Search's substring match; a value normalising to
        /// empty never matches.
        /// </summary>
        public bool Matches(string value) { string key = Normalize(value); return key.Length > 0 && (Name + "|" + Code + "|" + Aliases).Split('|').Any(s => Normalize(s) == key); }
        /// <summary>
        /// Decomposing first lets accented letters keep their base letter while combining marks,
        /// spaces and punctuation are dropped, so "Côte d'Ivoire" becomes "cotedivoire".
        /// </summary>
        public static string Normalize(string s) { return new string((s ?? "").Normalize(NormalizationForm.FormD).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray()); }

        public static readonly Country[] All = {
            new Country("Kenya", "KE", "KEN|Kenyan", 35, 45, 31, 8, "35 × 45 mm renewal print. Use a plain white background. Domestic enrolment includes a photo capture. Eight copies is the studio order.", "https://www.kenyahctz.org/passports/"),
            new Country("United States", "US", "USA|America|United States of America", 50.8, 50.8, 30.5, 4, "2 × 2 inches. Head 25–35 mm. Use a white or off-white background and a recent colour original.", "https://travel.state.gov/en/passports/apply/help/photos.html"),
            new Country("United Kingdom", "GB", "UK|Great Britain|Britain|GBR", 35, 45, 31.5, 4, "Head 29–34 mm. Use a light grey or cream background. The paper application takes two matching prints.", "https://www.gov.uk/government/publications/passport-photos-guide-for-photographers/guidance-for-photographers"),
            new Country("Canada", "CA", "CAN|Canadian", 50, 70, 33.5, 4, "Head 31–36 mm. Use a professional studio original. On one print, add the date taken and studio name and address. Check guarantor rules.", "https://www.canada.ca/en/immigration-refugees-citizenship/services/canadian-passports/photos.html"),
            new Country("South Africa", "ZA", "RSA|ZAF|South African", 35, 45, 32, 4, "Head 29–34 mm. Use a light grey or cream background. Supply identical colour prints from the past month.", "https://dirco.gov.za/copenhagen/wp-content/uploads/sites/10/2025/11/Photo_Specifications1.pdf"),
            new Country("Singapore", "SG", "SGP|Singaporean", 35, 45, 30, 4, "Head 25–35 mm. Use a white background, or light grey for white hair. Use a colour original from the past three months.", "https://www.ica.gov.sg/docs/default-source/ica/forms/imm_(e)_11.pdf")
        };
    }

    internal sealed class Photo : IDisposable {
        public Bitmap Image;
        public readonly string PathName;
        /// <summary>
        /// Resolution from the file, used by Prepared; the Image bitmap itself is set to 300 dpi by
        /// Imaging.Scale.
        /// </summary>
        public readonly float DpiX, DpiY;
        public RectangleF[] Faces = new RectangleF[0];
        public PointF? Crown, Chin;
        public Photo(string path) {
            PathName = path;
            using (Image original = System.Drawing.Image.FromFile(path, true)) {
                // Multiplying as long keeps large dimensions from overflowing int before the
                // 100-megapixel check.
                if ((long)original.Width * original.Height > 100000000L) throw new InvalidDataException("Choose an image smaller than 100 megapixels.");
                DpiX = original.HorizontalResolution; DpiY = original.VerticalResolution;
                // EXIF orientation values 2 to 8 index the table for the flip or rotation that
                // shows the image upright.
                if (original.PropertyIdList.Contains(0x112)) {
                    int o = BitConverter.ToUInt16(original.GetPropertyItem(0x112).Value, 0);
                    RotateFlipType[] orientation = { RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX, RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate180FlipX,
                        RotateFlipType.Rotate90FlipX, RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone };
                    // Orientations 5 to 8 turn the image a quarter turn, so the horizontal and
                    // vertical resolutions swap with the axes.
                    if (o > 1 && o < 9) { original.RotateFlip(orientation[o]); if (o >= 5) { float visual = DpiX; DpiX = DpiY; DpiY = visual; } }
                }
                // Copying into a new bitmap lets the file be released when the original is
                // disposed at the end of this block.
                Image = Imaging.Scale(original, new RectangleF(0, 0, original.Width, original.Height), original.Size);
            }
        }
        public void Dispose() { if (Image != null) Image.Dispose(); }
        /// <summary>
        /// True when the file's own resolution puts it within 0.4 mm of the preset each way: 413 ×
        /// 531 pixels at 300 dpi is 34.97 × 44.96 mm, matching 35 × 45.
        /// </summary>
        public bool Prepared(Country c) { return DpiX > 0 && DpiY > 0 && Math.Abs(Image.Width * 25.4 / DpiX - c.Width) < 0.4 && Math.Abs(Image.Height * 25.4 / DpiY - c.Height) < 0.4; }
        public RectangleF Crop(Country c) {
            c.RequireSize();
            if (!Crown.HasValue && !Chin.HasValue && Prepared(c)) return new RectangleF(0, 0, Image.Width, Image.Height);
            PointF top, bottom;
            // Both marks are used directly; otherwise a single detected face is extended to an
            // estimated crown 58% of its height above the box and a chin 34% below.
            if (Crown.HasValue && Chin.HasValue) { top = Crown.Value; bottom = Chin.Value; }
            else if (!Crown.HasValue && Faces.Length == 1) { RectangleF f = Faces[0]; top = new PointF(f.Left + f.Width / 2, f.Top - f.Height * .58f); bottom = new PointF(top.X, f.Bottom + f.Height * .34f); }
            else throw new InvalidOperationException(Crown.HasValue ? "Click the chin to finish framing." : "Choose Adjust crop, then click the top of the head and the chin.");
            double h = bottom.Y - top.Y;
            // Marks under 18 pixels apart, or a chin offset sideways by more than 0.52 of the head
            // height, are rejected as not one upright face.
            if (h < 18 || Math.Abs(bottom.X - top.X) > h * .52) throw new InvalidOperationException("Mark the head and chin on one upright face.");
            // Scales the marked head to the preset head height: with a 31.5 mm head on 35 × 45 mm
            // and a 630-pixel head, the crop is 900 pixels high and 700 wide.
            double cropH = h * c.Height / c.Head, cropW = cropH * c.Width / c.Height;
            if (cropW > Image.Width + 1 || cropH > Image.Height + 1) throw new InvalidOperationException("This framing needs more space around the head. Use the uncropped original or adjust the two marks.");
            // Centres the crop on the marks and places the crown Top millimetres below the crop's
            // top, or 10% of the crop height when Top is unset: 90 pixels in the example above.
            double idealX = (top.X + bottom.X) / 2 - cropW / 2, idealY = top.Y - cropH * ((c.Top > 0) ? c.Top / c.Height : 0.1);
            double x = Math.Max(0, Math.Min(idealX, Image.Width - cropW)), y = Math.Max(0, Math.Min(idealY, Image.Height - cropH));
            // Clamping into the image may move the head; a shift over 13% of the crop size, or a
            // crown or chin left outside the crop, fails instead.
            if (Math.Abs(x - idealX) > cropW * .13 || Math.Abs(y - idealY) > cropH * .13 || top.Y < y || bottom.Y > y + cropH)
                throw new InvalidOperationException("The face is too near an edge. Adjust the crop or use a wider original.");
            return new RectangleF((float)x, (float)y, (float)Math.Min(cropW, Image.Width), (float)Math.Min(cropH, Image.Height));
        }
    }

    internal sealed class Layout {
        public readonly List<Rectangle> Tiles = new List<Rectangle>();
        public int Sheets; public bool Rotated;
        /// <summary>
        /// Tries most copies per sheet first, unrotated before rotated, then 2, 4 and 1 columns,
        /// returning the first grid that fits, centred. For 8 copies of 35 × 45 mm, tiles are 413 ×
        /// 531 with a 24-pixel gap; two columns need 2196 pixels of height, so four columns by two
        /// rows, 1724 × 1086, fit the standard area on one sheet.
        /// </summary>
        public static Layout Arrange(Country c, Rectangle safe) {
            c.RequireSize();
            int w = Imaging.Px(c.Width), h = Imaging.Px(c.Height), gap = Imaging.Px(2);
            foreach (int count in (c.Quantity == 8 ? new[] { 8, 4, 2, 1 } : new[] { 4, 2, 1 }))
            foreach (bool rotate in new[] { false, true }) {
                int tw = rotate ? h : w, th = rotate ? w : h;
                foreach (int columns in new[] { 2, 4, 1 }) {
                    if (columns > count || count % columns != 0) continue;
                    int rows = count / columns, totalW = columns * tw + (columns - 1) * gap, totalH = rows * th + (rows - 1) * gap;
                    if (totalW > safe.Width || totalH > safe.Height) continue;
                    // Sheets is Quantity divided by copies per sheet, which divides exactly for
                    // the quantities of 4 and 8 the catalogue sets.
                    Layout layout = new Layout { Sheets = c.Quantity / count, Rotated = rotate };
                    int left = safe.Left + (safe.Width - totalW) / 2, top = safe.Top + (safe.Height - totalH) / 2;
                    for (int r = 0; r < rows; r++) for (int col = 0; col < columns; col++)
                        layout.Tiles.Add(new Rectangle(left + col * (tw + gap), top + r * (th + gap), tw, th));
                    return layout;
                }
            }
            throw new InvalidOperationException("The printer margins leave too little room for this size.");
        }
    }

    internal static class Imaging {
        /// <summary>
        /// 1800 × 1200 pixels at 300 dpi prints as 6 × 4 inches.
        /// </summary>
        public const int Dpi = 300, SheetW = 1800, SheetH = 1200;
        public static readonly Rectangle StandardArea = new Rectangle(36, 36, 1728, 1128);
        /// <summary>
        /// An empty profile, when the file is missing, too large or unreadable, makes WithProfile
        /// return its input unchanged.
        /// </summary>
        private static readonly byte[] Profile = LoadProfile();
        private static byte[] LoadProfile() {
            string path = Path.Combine(Environment.SystemDirectory, @"spool\drivers\color\sRGB Color Space Profile.icm");
            // The 65000-byte cap keeps the profile plus its 16-byte header within the 16-bit
            // segment length written in WithProfile.
            try { if (File.Exists(path) && new FileInfo(path).Length <= 65000) return File.ReadAllBytes(path); }
            catch (IOException) { } catch (UnauthorizedAccessException) { } return new byte[0];
        }
        private static byte[] WithProfile(byte[] jpg) {
            if (Profile.Length == 0) return jpg;
            using (MemoryStream stream = new MemoryStream()) {
                // Bytes 4 and 5 hold the big-endian length of the segment starting at byte 2, so
                // the new ICC_PROFILE segment, numbered part 1 of 1, goes right after it; a length
                // of 16 inserts at 20. Its length counts itself, the 12-byte signature, two
                // sequence bytes and the profile.
                int insertAt = 4 + (jpg[4] << 8) + jpg[5], length = Profile.Length + 16;
                stream.Write(jpg, 0, insertAt);
                stream.WriteByte(0xff); stream.WriteByte(0xe2); stream.WriteByte((byte)(length >> 8)); stream.WriteByte((byte)length);
                byte[] marker = Encoding.ASCII.GetBytes("ICC_PROFILE\0"); stream.Write(marker, 0, marker.Length);
                stream.WriteByte(1); stream.WriteByte(1); stream.Write(Profile, 0, Profile.Length);
                stream.Write(jpg, insertAt, jpg.Length - insertAt);
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Rounds millimetres to whole 300-dpi pixels: 35 mm is 413.4 and gives 413.
        /// </summary>
        public static int Px(double mm) { return (int)Math.Round(mm * Dpi / 25.4); }
        public static Bitmap Scale(Image image, RectangleF crop, Size size) {
            Bitmap result = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb); result.SetResolution(Dpi, Dpi);
            using (Graphics g = Graphics.FromImage(result))
            using (ImageAttributes attributes = new ImageAttributes()) {
                g.Clear(Color.White); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.Half;
                // Mirrored wrapping keeps bicubic sampling at the crop edges from blending in a
                // dark border.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(image, new Rectangle(Point.Empty, size), crop.X, crop.Y, crop.Width, crop.Height, GraphicsUnit.Pixel, attributes);
            }
            return result;
        }
        public static Bitmap Sheet(Bitmap tile, Layout layout) {
            Bitmap result = new Bitmap(SheetW, SheetH, PixelFormat.Format24bppRgb); result.SetResolution(Dpi, Dpi);
            // Rotation is applied to a copy so the caller's tile is unchanged; each tile is
            // stretched into its layout rectangle on a light grey page.
            using (Graphics g = Graphics.FromImage(result)) using (Bitmap rotated = layout.Rotated ? new Bitmap(tile) : null) {
                if (rotated != null) rotated.RotateFlip(RotateFlipType.Rotate90FlipNone); Bitmap source = rotated ?? tile;
                g.Clear(Color.FromArgb(242, 242, 242));
                foreach (Rectangle r in layout.Tiles) g.DrawImage(source, r, 0, 0, source.Width, source.Height, GraphicsUnit.Pixel);
            }
            return result;
        }
        public static byte[] Jpeg(Bitmap bitmap) {
            ImageCodecInfo encoder = ImageCodecInfo.GetImageEncoders().First(i => i.FormatID == ImageFormat.Jpeg.Guid);
            // Lowers quality in steps of 4 until the file plus the profile segment is at most
            // 200000 bytes; the 18 extra bytes are the segment header and marker.
            for (int quality = 96; quality >= 16; quality -= 4) {
                using (MemoryStream stream = new MemoryStream())
                using (EncoderParameters parameters = new EncoderParameters(1)) {
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                    bitmap.Save(stream, encoder, parameters);
                    byte[] result = stream.ToArray(); if (result.Length + (Profile.Length == 0 ? 0 : Profile.Length + 18) > 200000) continue;
                    // Density bytes are patched in place, so the encoder's output must begin with
                    // a JFIF segment at the expected offsets.
                    if (result[3] != 224 || result[6] != 74) throw new IOException("JPEG density header unavailable.");
                    result[13] = 1; result[14] = 1; result[15] = 44; result[16] = 1; result[17] = 44;
                    return WithProfile(result);
                }
            }
            throw new IOException("Could not export this photo within 200 KB.");
        }
    }
}
