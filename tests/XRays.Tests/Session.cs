using System;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

// The host's scene, input and the plug-in's statics are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XRays.Tests
{
    // One game session in a fresh BepInEx folder: the example's host with the plug-in loaded,
    // and everything written to standard output kept.
    internal sealed class Session : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter before = System.Console.Out;

        public string Root { get; }
        public GameHost Host { get; }

        public Session(string configText = null, bool load = true)
        {
            Root = Path.Combine(Path.GetTempPath(), "xrays-tests", Guid.NewGuid().ToString("N"), "BepInEx");
            Directory.CreateDirectory(ConfigDir);
            if (configText != null)
            {
                File.WriteAllText(ConfigFile, configText);
            }
            System.Console.SetOut(output);
            Host = new GameHost(Root);
            if (load)
            {
                Host.Load();
            }
        }

        public string ConfigDir => Path.Combine(Root, "config");

        public string ConfigFile => Path.Combine(ConfigDir, "solrorio.XRays.cfg");

        public string RulesFile => Path.Combine(ConfigDir, "solrorio.XRays.names.yaml");

        public XRays Plugin => Host.Plugin;

        public string Output => output.ToString();

        // Runs the command lines, one frame each, and gives what they wrote.
        public string Run(params string[] lines)
        {
            int start = output.GetStringBuilder().Length;
            foreach (string line in lines)
            {
                Host.Run(line);
            }
            return output.ToString().Substring(start);
        }

        // A built-in category by key, with its kept name scan dropped so the next collection is fresh.
        public static Category BuiltIn(string key)
        {
            Assert.True(Categories.TryGet(key, out Category category));
            Categories.Invalidate(key);
            return category;
        }

        public static bool Hidden(string name)
        {
            Renderer renderer = GameHost.Find(name).GetComponent<Renderer>();
            return !renderer.enabled || renderer.forceRenderingOff;
        }

        public void Dispose()
        {
            Host.Dispose();
            System.Console.SetOut(before);
            try
            {
                Directory.Delete(Path.GetDirectoryName(Root), true);
            }
            catch (IOException)
            {
            }
        }
    }
}
