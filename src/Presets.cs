/*
 * Keeps shop presets in a tab-separated file in the shop data folder and lays them over the world
 * catalogue. Each change reads the whole file into a dictionary keyed by country code, edits it
 * and writes everything back, so the last size kept for a code wins. Choose and Configure return
 * null when their dialog is cancelled.
 */
namespace Scenic.Passports {
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    internal static class Presets {
        private static readonly string Stored = Path.Combine(ShopLicense.Data, "presets.tsv");
        /// <summary>
        /// Rows of code, width, height and head in millimetres, with invariant numbers.
        /// </summary>
        private static Dictionary<string, double[]> Read() {
            if (!File.Exists(Stored)) return new Dictionary<string, double[]>();
            // Blank lines are skipped. A repeated code makes ToDictionary throw, and a row with
            // fewer than three numbers fails in Catalog when m[2] is read.
            return File.ReadAllLines(Stored).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToDictionary(r => r[0], r => r.Skip(1).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
        }
        /// <summary>
        /// Round-trip "R" format with the invariant culture lets Read parse back the exact double,
        /// for example 158.8 stays 158.8.
        /// </summary>
        private static void Write(Dictionary<string, double[]> presets) { Directory.CreateDirectory(ShopLicense.Data); File.WriteAllLines(Stored, presets.Select(p => p.Key + "\t" + string.Join("\t", p.Value.Select(v => v.ToString("R", CultureInfo.InvariantCulture))))); }
        /// <summary>
        /// The world catalogue with each stored shop preset in place of its country's own entry.
        /// </summary>
        public static Country[] Catalog() {
            var presets = Read(); double[] m;
            // Countries without a preset are returned as World.All's own instances, not copies.
            return World.All.Select(c => presets.TryGetValue(c.Code, out m) ? new Country(c.Name, c.Code, c.Aliases, m[0], m[1], m[2], c.Quantity, c.Note, c.Source, "shop", c.Top) : c).ToArray();
        }
        public static void Keep(Country c) { var presets = Read(); presets[c.Code] = new[] { c.Width, c.Height, c.Head }; Write(presets); }
        public static void Remove(string code) { var presets = Read(); presets.Remove(code); Write(presets); }
        public static Country Choose(IWin32Window owner) { using (var dialog = new CatalogDialog()) return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Chosen : null; }
        public static Country Configure(IWin32Window owner, Country country, Photo photo) { using (var dialog = new PaperDialog(country, photo)) return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Result : null; }
    }
}
