namespace Scenic.Passports {
    using System;
    using System.Windows.Forms;

    internal static class Program {
        /// <summary>
        /// Optional arguments: a country code or name and a portrait, previewed once the window shows.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            var form = new Workbench();
            if (args.Length == 2) form.Shown += async (s, e) => await form.RestorePreview(args[0], args[1]);
            Application.Run(form);
        }
    }
}
