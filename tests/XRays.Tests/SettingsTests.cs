/*
 * Tests start a Session from a given config text, then read values back both through the plug-in's
 * BepInEx config entries and from the raw config file. They check that hotkeys kept under a former
 * section or key move to their current place, with the former lines gone from the file, and that
 * the old category modifier becomes the Pick category hotkey. The last two tests save a setup
 * string, open the panel with F8 and click Restore setup. They then compare the captured
 * visibility options with the names taken from that string.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace XRays.Tests
{
    // The settings carried over from their former locations, and the saved setup read back.
    public class SettingsTests
    {
        private static string Value(Session s, string section, string key)
        {
            // GetSerializedValue gives the entry's text as written in the file, for example "F4 +
            // LeftAlt", so values compare as strings.
            return s.Plugin.Config[new ConfigDefinition(section, key)].GetSerializedValue();
        }

        // The "Section/Key" pairs written in the config file.
        private static HashSet<string> Keys(Session s)
        {
            HashSet<string> keys = new HashSet<string>();
            string section = "";
            // Each trimmed line either opens a section or, unless it is a comment, contributes the
            // text before its first " = ". Under "[General hotkeys]", "Pick category = F10" gives
            // "General hotkeys/Pick category". Keys holding a slash, such as "Show/hide panel",
            // survive because only " = " splits.
            foreach (string raw in File.ReadAllLines(s.ConfigFile))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains(" = "))
                {
                    keys.Add(section + "/" + line.Substring(0, line.IndexOf(" = ")));
                }
            }
            return keys;
        }

        /// <summary>
        /// Each row maps a former section and key to the current ones. Some rows only move the
        /// section, as with "Hotkeys/Terrain" becoming "Show/hide hotkeys/Terrain", and others
        /// rename the key too.
        /// </summary>
        [Theory]
        [InlineData("General", "Show/hide panel", "General hotkeys", "Open/close control panel")]
        [InlineData("Hotkeys", "Panel", "General hotkeys", "Open/close control panel")]
        [InlineData("General hotkeys", "Show/hide panel", "General hotkeys", "Open/close control panel")]
        [InlineData("General hotkeys", "Close GUI", "General hotkeys", "Close control panel")]
        [InlineData("Show/hide hotkeys", "Close", "General hotkeys", "Close control panel")]
        [InlineData("Hotkeys", "Close", "General hotkeys", "Close control panel")]
        [InlineData("General", "Pick category", "General hotkeys", "Pick category")]
        [InlineData("Show/hide hotkeys", "Pick category", "General hotkeys", "Pick category")]
        [InlineData("Hotkeys", "Pick category", "General hotkeys", "Pick category")]
        [InlineData("Hotkeys", "Terrain", "Show/hide hotkeys", "Terrain")]
        public void AFormerLocationIsCarriedOverAndRemoved(string oldSection, string oldKey, string section, string key)
        {
            // The config starts as a single header and a single value line, so any new-place value
            // can only have come from the carry-over.
            using (Session s = new Session("[" + oldSection + "]\n" + oldKey + " = F4 + LeftAlt\n"))
            {
                Assert.Equal("F4 + LeftAlt", Value(s, section, key));
                HashSet<string> keys = Keys(s);
                Assert.Contains(section + "/" + key, keys);
                Assert.DoesNotContain(oldSection + "/" + oldKey, keys);
            }
        }

        [Fact]
        public void TheFirstDifferingFormerValueWins()
        {
            // The first former place (General hotkeys) holds the default: the second one wins.
            using (Session s = new Session("[General]\nShow/hide panel = F7\n[Hotkeys]\nPanel = F6\n"))
            {
                // Both former values differ from the default, and F7 under "General" is taken over
                // F6 under "Hotkeys".
                Assert.Equal("F7", Value(s, "General hotkeys", "Open/close control panel"));
            }
        }

        [Fact]
        public void AValueRecordedInTheNewPlaceIsKept()
        {
            string text = "[General hotkeys]\nOpen/close control panel = F4\nPick category = F10\n"
                + "[General]\nShow/hide panel = F7\n[Hotkeys]\nCategory modifier = LeftAlt\n";
            using (Session s = new Session(text))
            {
                // Values already in the new place are kept as they are, yet the former lines are
                // still removed from the file.
                Assert.Equal("F4", Value(s, "General hotkeys", "Open/close control panel"));
                Assert.Equal("F10", Value(s, "General hotkeys", "Pick category"));
                HashSet<string> keys = Keys(s);
                Assert.DoesNotContain("General/Show/hide panel", keys);
                Assert.DoesNotContain("Hotkeys/Category modifier", keys);
            }
            // A Pick category carried over from a former place wins over the old modifier as well.
            using (Session s = new Session("[General]\nPick category = F10 + LeftShift\n[Hotkeys]\nCategory modifier = LeftAlt\n"))
            {
                Assert.Equal("F10 + LeftShift", Value(s, "General hotkeys", "Pick category"));
            }
        }

        /// <summary>
        /// The modifier is combined with F9, except that "None" stays "None" instead of becoming
        /// "F9 + None".
        /// </summary>
        [Theory]
        [InlineData("LeftAlt", "F9 + LeftAlt")]
        [InlineData("None", "None")]
        [InlineData("LeftControl", "F9 + LeftControl")]
        public void TheOldCategoryModifierGivesThePickCategory(string modifier, string pickCategory)
        {
            using (Session s = new Session("[Hotkeys]\nCategory modifier = " + modifier + "\n"))
            {
                Assert.Equal(pickCategory, Value(s, "General hotkeys", "Pick category"));
                Assert.DoesNotContain("Hotkeys/Category modifier", Keys(s));
            }
        }

        /// <summary>
        /// Names are trimmed and compared without case, and empty or unknown entries such as "foo"
        /// are skipped. Only commas separate names, so "terrain;water" is one unknown name and sets
        /// neither terrain nor water.
        /// </summary>
        [Theory]
        [InlineData(" Water,HUD,,foo", new[] { "water", "hud" })]
        [InlineData("mist , ROCKS,terrain;water", new[] { "mist", "rocks" })]
        public void TheSavedSetupIsReadByName(string saved, string[] expected)
        {
            using (Session s = new Session())
            {
                // Terrain and the first built-in category are set beforehand, so the restore must
                // also clear options the setup does not name.
                s.Plugin.Visibility.SetTerrain(true);
                s.Plugin.Visibility.SetCategory(Categories.BuiltIn[0], true);
                s.Run("set Setup/Saved setup=" + saved, "press F8", "click Restore setup");

                Assert.Contains("Setup restored", s.Output);
                bool[] options = s.Plugin.Visibility.CaptureOptions();
                // The list assumes the CaptureOptions order: six fixed options followed by the
                // built-in categories in their listed order.
                List<string> names = new List<string> { "terrain", "water", "clouds", "mist", "player", "hud" };
                foreach (Category category in Categories.BuiltIn)
                {
                    names.Add(category.Key);
                }
                for (int i = 0; i < options.Length; i++)
                {
                    // Each option must be set exactly when its name is among the expected ones;
                    // the name is passed as the failure message.
                    Assert.True(options[i] == System.Array.IndexOf(expected, names[i]) >= 0, names[i]);
                }
            }
        }

        [Fact]
        public void AnEmptySavedSetupRestoresNothing()
        {
            using (Session s = new Session())
            {
                s.Plugin.Visibility.SetTerrain(true);
                // Nothing is saved, so the restore leaves terrain as it was set just before.
                s.Run("press F8", "click Restore setup");

                Assert.Contains("No setup saved yet", s.Output);
                Assert.DoesNotContain("Setup restored", s.Output);
                Assert.True(s.Plugin.Visibility.TerrainHidden);
            }
        }
    }
}
