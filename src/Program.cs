/*
 * Main parses the command line, picks the text language from settings.ini before any window
 * exists, resolves the game folder and runs the main window with an updater for that folder.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace NordeVan
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Options opts = new Options(args);
            // A missing lang key gives null, which also selects Russian.
            Strings.Ru = Settings.Get("lang") != "en";
            // The launcher sits in the game folder unless --dir names another one.
            string root = Path.GetFullPath(opts.Dir ?? Path.GetDirectoryName(Application.ExecutablePath));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(new Updater(root, opts), opts));
        }
    }
}
