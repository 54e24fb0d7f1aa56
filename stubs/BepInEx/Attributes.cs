// Stand-in for BepInEx (a small working replacement, written from the callers): the BepInPlugin
// and BepInDependency attributes that mark a plug-in class.
using System;

namespace BepInEx
{
    /// <summary>
    /// The plug-in's identity. BaseUnityPlugin reads it from its own class to name its logger and
    /// its config file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    /// <summary>
    /// Another plug-in this one needs. The stand-in only records it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }
}
