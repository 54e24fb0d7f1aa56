using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace XRays
{
    // The name rules, in a YAML file in the config folder rather than in the config itself. A missing file, or one stamped
    // with another version, is replaced by the shipped one; the file is reread when it changes or its name setting does.
    internal static class NameRulesFile
    {
        internal const string DefaultFileName = "solrorio.XRays.names.yaml";

        /// <summary>
        /// Multiline makes ^ match at each line start, so only an unindented version line counts.
        /// </summary>
        private static readonly Regex VersionLine = new Regex(@"^version[ \t]*:[^\r\n]*",
            RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// YAML keys are camel case: nameContains, nameStartsWith and so on. An unknown key inside
        /// an entry makes the deserializer throw, and Load keeps the old rules.
        /// </summary>
        private static readonly IDeserializer Reader = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

        // what one category's entry may hold: the five name lists
        private class Rules
        {
            public string[] NameContains { get; set; }
            public string[] NameStartsWith { get; set; }
            public string[] NameExcludes { get; set; }
            public string[] NameMatches { get; set; }
            public string[] NameExcludesMatches { get; set; }
        }

        /// <summary>
        /// Built from BuiltIn only, so a registered category's key in the file is reported as
        /// unknown.
        /// </summary>
        private static readonly HashSet<string> KnownKeys = KnownCategoryKeys();

        // the file that was read, and its name: a new name in the config is picked up every half second along with the content
        private const float CheckInterval = 0.5f; // seconds

        private static string loadedName;
        private static string configPath;
        private static DateTime readDate;
        private static float checkTimer;

        public static void Load()
        {
            // Set before the try, so a failed load still counts for this name. Tick retries only
            // when the name or the file's write time changes.
            loadedName = CurrentName();

            string path = null;
            DateTime stamp = DateTime.MinValue;
            bool ok = false;

            try
            {
                // Throwing here lands in the catch with path still null, so the last good path is
                // kept.
                if (loadedName.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    throw new ArgumentException("the file name holds characters a path cannot have");
                }

                path = Path.Combine(Paths.ConfigPath, loadedName);
                // The time is taken before reading, so an edit landing during the read shows a
                // newer time at the next check.
                stamp = File.GetLastWriteTimeUtc(path);

                string text = File.Exists(path) ? File.ReadAllText(path) : null;

                // A missing file, or one not stamped with this version, is replaced by the shipped one.
                if (text == null || VersionOf(text) != XRays.PluginVersion)
                {
                    // This version must equal the one Refresh stamps. Otherwise every load would
                    // overwrite the file with the shipped one.
                    text = Refresh(path, text, ref stamp);
                }

                if (text != null)
                {
                    // The version line is cut first, so the deserializer never sees "version" as a
                    // category key.
                    Apply(Reader.Deserialize<Dictionary<string, Rules>>(VersionLine.Replace(text, "")));

                    ok = true;

                    XRays.Instance?.Log.LogInfo("Name rules read from " + loadedName + ".");
                }
                else
                {
                    // Reached only when neither the config folder nor any shipped folder has the
                    // file.
                    Apply(null);

                    XRays.Instance?.Log.LogError("XRays: " + loadedName
                        + " is missing everywhere (BepInEx\\plugins, beside the mod and in BepInEx\\scripts): every category has no name rule.");
                }
            }
            catch (Exception exception)
            {
                XRays.Instance?.Log.LogError("XRays: " + loadedName + " could not be read, the rules stay as they are: " + exception);
            }
            finally
            {
                // The last good path is kept, and its write time is noted so a broken file is not read again until it changes.
                configPath = path ?? configPath;

                // On success the time from before the read, or from Refresh's own write, is kept.
                if (ok)
                {
                    readDate = stamp;
                }
                else if (configPath != null)
                {
                    // On failure the current write time is noted, so a broken file is tried once
                    // and not every half second.
                    readDate = File.GetLastWriteTimeUtc(configPath);
                }
            }
        }

        public static void Tick(float deltaTime)
        {
            checkTimer += deltaTime;

            if (checkTimer < CheckInterval)
            {
                return;
            }

            // Resetting to zero rather than subtracting keeps checks at least half a second apart
            // after a long frame.
            checkTimer = 0f;

            if (CurrentName() != loadedName)
            {
                Load();
            }
            else if (configPath != null && File.GetLastWriteTimeUtc(configPath) != readDate)
            {
                // Each check costs one write-time query on the disk.
                Load();
            }
        }

        // Writes the shipped file, stamped with this version, into the config folder; without a shipped file the present
        // text stays as it is.
        private static string Refresh(string path, string text, ref DateTime before)
        {
            string shipped = ShippedFile();

            if (shipped == null)
            {
                if (text != null)
                {
                    XRays.Instance?.Log.LogWarning("XRays: the shipped " + loadedName + " could not be found, the file of the config folder could not be replaced.");
                }

                return text;
            }

            // A file with another version loses its edits: the shipped text replaces it whole.
            string stamped = Stamp(File.ReadAllText(shipped), XRays.PluginVersion);

            File.WriteAllText(path, stamped);
            // The time of this write is noted so Tick does not take the mod's own write for an
            // edit.
            before = File.GetLastWriteTimeUtc(path);

            XRays.Instance?.Log.LogInfo(
                text != null
                    ? $"Name rules file {loadedName} is written for another version of the mod: replaced by the shipped one."
                    : $"Name rules file copied to {loadedName}.");

            return stamped;
        }

        // In BepInEx\plugins first, then the folder of the loaded assembly and then BepInEx\scripts.
        private static string ShippedFile()
        {
            foreach (string directory in ShippedDirectories())
            {
                string candidate = Path.Combine(directory, loadedName);

                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static IEnumerable<string> ShippedDirectories()
        {
            yield return Paths.PluginPath;

            // Location is empty for an assembly loaded from bytes, and then this folder is
            // skipped.
            string location = Assembly.GetExecutingAssembly().Location;

            if (!string.IsNullOrEmpty(location))
            {
                yield return Path.GetDirectoryName(location);
            }

            yield return Path.Combine(Paths.BepInExRootPath, "scripts");
        }

        // The first word after the colon of the first version line, without quotes; null when the file has no version line.
        private static string VersionOf(string text)
        {
            Match match = VersionLine.Match(text);

            if (!match.Success)
            {
                return null;
            }

            // Given `version: "0.1.0"  # note`, this yields 0.1.0. A bare `version:` yields "",
            // which differs from the version and so triggers a refresh.
            string value = match.Value.Substring(match.Value.IndexOf(':') + 1).Trim();
            int end = 0;

            while (end < value.Length && !char.IsWhiteSpace(value[end]))
            {
                end++;
            }

            return value.Substring(0, end).Trim('"', '\'');
        }

        // Every version line is replaced by this version; without one, the version goes first in the file.
        // The comments above the rules stay where they are.
        private static string Stamp(string text, string version)
        {
            string line = "version: " + version;

            if (VersionLine.IsMatch(text))
            {
                // Every version line gets the same stamp, so VersionOf reads this version
                // whichever line it finds first.
                return VersionLine.Replace(text, match => line);
            }

            return line + Environment.NewLine + text;
        }

        private static string CurrentName()
        {
            string name = XRays.Instance != null && XRays.Instance.NameRulesFileName != null ? XRays.Instance.NameRulesFileName.Value : null;

            // Null or blank settings fall back to the default. Trimming means "  my.yaml " and
            // "my.yaml" name the same file, so padding alone starts no reload.
            return string.IsNullOrWhiteSpace(name) ? DefaultFileName : name.Trim();
        }

        // each built-in category takes its entry by its key, and one without an entry is left with no name rules
        private static void Apply(Dictionary<string, Rules> read)
        {
            if (read == null)
            {
                // No entries at all leaves every built-in category with no name rules.
                read = new Dictionary<string, Rules>();
            }

            foreach (Category category in Categories.BuiltIn)
            {
                // A key written with no value deserializes as null and clears that category's
                // rules like a missing key.
                Rules rules = read.TryGetValue(category.Key, out Rules entry) ? entry : null;

                // All five lists are replaced together, so a list left out of an entry becomes
                // null and is not kept from before.
                category.NameContains = rules?.NameContains;
                category.NameStartsWith = rules?.NameStartsWith;
                category.NameExcludes = rules?.NameExcludes;
                category.NameMatches = rules?.NameMatches;
                category.NameExcludesMatches = rules?.NameExcludesMatches;
            }

            // a key naming no built-in category is reported
            foreach (string key in read.Keys)
            {
                // Keys compare ordinally, so "Trees" is reported here while the trees category
                // gets no rules.
                if (!KnownKeys.Contains(key))
                {
                    XRays.Instance?.Log.LogWarning("XRays: " + loadedName + " holds no category named \"" + key + "\".");
                }
            }
        }

        private static HashSet<string> KnownCategoryKeys()
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);

            foreach (Category category in Categories.BuiltIn)
            {
                keys.Add(category.Key);
            }

            return keys;
        }
    }
}
