// Stand-in for BepInEx (a small working replacement, written from the callers): the folders of
// the BepInEx installation. The host sets the root; config and plugins lie below it.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string root = Path.GetFullPath("BepInEx");

        /// <summary>
        /// The BepInEx folder: the one given to SetRoot, else ./BepInEx.
        /// </summary>
        public static string BepInExRootPath
        {
            get { return root; }
        }

        /// <summary>
        /// Root/config, where the plug-ins' config files live.
        /// </summary>
        public static string ConfigPath
        {
            get { return Path.Combine(root, "config"); }
        }

        /// <summary>
        /// Root/plugins, where the plug-ins are installed.
        /// </summary>
        public static string PluginPath
        {
            get { return Path.Combine(root, "plugins"); }
        }

        /// <summary>
        /// Called by the host before any plug-in is made.
        /// </summary>
        public static void SetRoot(string bepInExRootPath)
        {
            root = Path.GetFullPath(bepInExRootPath);
        }
    }
}
