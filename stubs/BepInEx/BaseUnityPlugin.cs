// Stand-in for BepInEx (a small working replacement, written from the callers): the base class of
// a plug-in, a MonoBehaviour given a logger and a config file from its BepInPlugin attribute.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Named after the plug-in's Name.
        /// </summary>
        protected ManualLogSource Logger { get; }

        /// <summary>
        /// Paths.ConfigPath/GUID.cfg, read when the plug-in is made. Public so the host can change
        /// a setting as the in-game configuration manager does.
        /// </summary>
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>(false);
            if (metadata == null)
            {
                throw new InvalidOperationException(
                    "The plug-in class " + GetType().FullName + " has no BepInPlugin attribute.");
            }

            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}
