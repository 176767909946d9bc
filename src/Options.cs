using System.Collections.Generic;
using System.Linq;

namespace NordeVan
{
    /// <summary>
    /// The command line: --full checks every file by its md5, --dir PATH names the game folder.
    /// </summary>
    internal class Options
    {
        public readonly bool Full;
        public readonly string Dir;
        readonly List<string> rest = new List<string>();

        public Options(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dir" && i + 1 < args.Length) Dir = args[++i];
                else
                {
                    if (args[i] == "--full") Full = true;
                    rest.Add(args[i]);
                }
            }
        }

        /// <summary>
        /// The arguments to start a new instance with. --dir and its value are left out, because
        /// whoever restarts adds the folder it is actually working on.
        /// </summary>
        public string RestartArgs()
        {
            return string.Join(" ", rest.Select(delegate(string a) { return a.Contains(" ") ? "\"" + a + "\"" : a; }));
        }
    }
}
