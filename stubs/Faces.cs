// Stand-in for the system face detector, which Mono does not have: it finds one skin-toned region and
// reports it as a face. It is not a face detector.
namespace Scenic.Passports {
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;

    internal static class Faces {
        public static RectangleF[] Detect(Bitmap image) {
            int w = image.Width, h = image.Height, left = w, top = h, right = -1, bottom = -1; long skin = 0;
            BitmapData data = image.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb); byte[] row = new byte[w * 3];
            try {
                for (int y = 0; y < h; y++) {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < w; x++) {
                        // Rows are stored blue, green, red. Skin falls in YCbCr Cb 77–127 and Cr 133–173.
                        int b = row[x * 3], g = row[x * 3 + 1], r = row[x * 3 + 2];
                        double cb = 128 - .168736 * r - .331264 * g + .5 * b, cr = 128 + .5 * r - .418688 * g - .081312 * b;
                        if (cb < 77 || cb > 127 || cr < 133 || cr > 173) continue;
                        skin++; left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
                }
            } finally { image.UnlockBits(data); }
            // Fewer than 1 in 200 pixels is not a face.
            if (skin * 200 < (long)w * h) return new RectangleF[0];
            // Caps the region at 1.4 times its width so a bare neck below the chin is left out.
            float width = right - left + 1, height = Math.Min(bottom - top + 1, width * 1.4f);
            // Photo.Crop puts the crown 0.58 box heights above the box and the chin 0.34 below it, 1.92 box heights
            // in all, so this box makes them land on the region's top and bottom.
            float box = height / 1.92f;
            return new[] { new RectangleF(left, top + box * .58f, width, box) };
        }
    }
}
