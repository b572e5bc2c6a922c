namespace Scenic.Passports {
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    internal static class Files {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out string path);
        /// <summary>
        /// Windows keeps Downloads as a known folder that may be redirected. Elsewhere it sits in the profile.
        /// </summary>
        public static string Downloads() {
            string path; if (Environment.OSVersion.Platform == PlatformID.Win32NT && SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out path) == 0) return path;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
        /// <summary>
        /// Writes the single photo and the sheet beside each other and returns both paths, photo first.
        /// </summary>
        public static string[] Export(string directory, string name, byte[] photo, byte[] sheet) {
            Directory.CreateDirectory(directory); string[] paths = { Path.Combine(directory, name + ".jpg"), Path.Combine(directory, name + " sheet.jpg") };
            File.WriteAllBytes(paths[0], photo); File.WriteAllBytes(paths[1], sheet); return paths;
        }
    }
}
