namespace Scenic.Passports {
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Printing;
    using System.Linq;

    internal interface IPhotoPrinter : IDisposable {
        Rectangle Safe { get; }
        bool Attempted { get; }
        void Ready();
        void Proof(Bitmap sheet, Layout layout);
        string Send(string documentName);
    }

    internal sealed class PrinterJob : IPhotoPrinter {
        // Printing runs on a worker thread, so the standard controller is used to avoid a status dialog.
        private readonly PrintDocument document = new PrintDocument { PrintController = new StandardPrintController() };
        private readonly string queue; private Bitmap sheet; private int sheets, printed;
        public Rectangle Safe { get; private set; }
        public bool Attempted { get; private set; }
        public static string[] Names() { return PrinterSettings.InstalledPrinters.Cast<string>().ToArray(); }
        public PrinterJob(string queue) { this.queue = queue; document.PrintPage += Page; }
        public void Ready() {
            // The queue is looked up first, because Mono fails on a printer name that CUPS does not know.
            if (!Names().Contains(queue)) throw new InvalidOperationException("The printer " + queue + " is not available. Choose another printer.");
            document.PrinterSettings.PrinterName = queue;
            // Paper sizes are in 1/100 inch, so 4 × 6 inches is 400 × 600 in either orientation.
            PaperSize photo = document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => Math.Abs(Math.Min(p.Width, p.Height) - 400) <= 5 && Math.Abs(Math.Max(p.Width, p.Height) - 600) <= 5);
            if (photo != null) { document.DefaultPageSettings.PaperSize = photo; document.DefaultPageSettings.Landscape = true; }
            // PrintableArea is reported upright, so landscape swaps its axes. Each 1/100 inch is 3 sheet pixels,
            // rounded inwards so the safe area never reaches past the printable one.
            RectangleF a = document.DefaultPageSettings.PrintableArea; if (document.DefaultPageSettings.Landscape) a = new RectangleF(a.Y, a.X, a.Height, a.Width);
            Rectangle sheetArea = new Rectangle(0, 0, Imaging.SheetW, Imaging.SheetH);
            Safe = a.Width > 0 && a.Height > 0 ? Rectangle.Intersect(sheetArea, Rectangle.FromLTRB((int)Math.Ceiling(a.Left * 3), (int)Math.Ceiling(a.Top * 3), (int)(a.Right * 3), (int)(a.Bottom * 3))) : sheetArea;
        }
        /// <summary>
        /// Keeps its own copy, because the caller disposes the sheet before the print is spooled.
        /// </summary>
        public void Proof(Bitmap sheet, Layout layout) { if (this.sheet != null) this.sheet.Dispose(); this.sheet = new Bitmap(sheet); sheets = layout.Sheets; }
        public string Send(string documentName) {
            document.DocumentName = documentName; printed = 0;
            // Counts as attempted from here on, even when the spooler then fails, so a resend needs confirming.
            Attempted = true; document.Print();
            return sheets + " sheet" + (sheets == 1 ? "" : "s") + " sent to " + queue + ". Individual photo and sheet saved in Downloads.";
        }
        private void Page(object sender, PrintPageEventArgs e) {
            // Drawing starts at the printable corner, so the hard margin is undone to place the sheet at the paper's corner.
            // The page unit is 1/100 inch, so 600 × 400 is the sheet's true 6 × 4 inches.
            e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY); e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(sheet, new RectangleF(0, 0, Imaging.SheetW / 3f, Imaging.SheetH / 3f));
            e.HasMorePages = ++printed < sheets;
        }
        public void Dispose() { document.Dispose(); if (sheet != null) sheet.Dispose(); }
    }
}
