/*
 * Tests drive the name rules file through the session: write YAML to the rules path, then call
 * Host.Load or run "wait" steps, and check both the log in Output and how the built-in "rocks" and
 * "trees" categories match names. Under the rules in force by default, rocks catches "boulder1"
 * and the file text contains "giant_", while the Mine text gives rocks only a "zzz" prefix.
 * Probing "boulder1" and "zzz1" therefore shows which rules were read. Broken, unknown and renamed
 * files are covered along with version stamps.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace XRays.Tests
{
    // NameRulesFile as the plug-in loads it: the version stamp, broken and unknown content, the
    // file's name setting and a changed file.
    public class RulesFileTests
    {
        /// <summary>
        /// A rules body with no version line, giving rocks the single prefix "zzz".
        /// </summary>
        private const string Mine = "rocks:\n  nameStartsWith: [zzz]\n";

        /// <summary>
        /// Counts literal occurrences; escaping keeps dots and quotes in a message from acting as
        /// pattern syntax. Used to prove a message or a read happened only once.
        /// </summary>
        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        /// <summary>
        /// A stamp of 0.0.9 or no stamp at all gets the file overwritten and reported. A quoted
        /// "0.1.0" with comments around it counts as this version, so the file is kept with its
        /// comments intact.
        /// </summary>
        [Theory]
        [InlineData("version: 0.0.9\n" + Mine, true)]
        [InlineData(Mine, true)]
        [InlineData("# mine\nversion: \"0.1.0\"  # edited\n" + Mine, false)]
        public void OnlyAFileStampedWithThisVersionIsKept(string text, bool replaced)
        {
            using (Session s = new Session(null, false))
            {
                File.WriteAllText(s.RulesFile, text);
                s.Host.Load();

                Assert.Equal(replaced, s.Output.Contains("is written for another version of the mod: replaced by the shipped one."));
                Assert.Equal(!replaced, Session.BuiltIn("rocks").MatchesName("zzz1"));
                Assert.Equal(replaced, Session.BuiltIn("rocks").MatchesName("boulder1"));
                string now = File.ReadAllText(s.RulesFile);
                Assert.Equal(replaced, now.Contains("giant_"));
                // A replaced file carries the unquoted stamp, while a kept one keeps its exact
                // quoted line and trailing comment.
                Assert.Contains(replaced ? "version: 0.1.0" : "version: \"0.1.0\"  # edited", now);
            }
        }

        [Fact]
        public void AShippedFileWithoutVersionIsStamped()
        {
            using (Session s = new Session(null, false))
            {
                string plugins = Path.Combine(s.Root, "plugins");
                Directory.CreateDirectory(plugins);
                // The plug-ins copy lacks a version line, yet it is stamped rather than replaced:
                // the result is the version line and Environment.NewLine prepended to the
                // unchanged body, whose zzz rule is then read.
                File.WriteAllText(Path.Combine(plugins, "solrorio.XRays.names.yaml"), Mine);
                s.Host.Load();

                Assert.Equal("version: 0.1.0" + Environment.NewLine + Mine, File.ReadAllText(s.RulesFile));
                Assert.True(Session.BuiltIn("rocks").MatchesName("zzz1"));
            }
        }

        [Fact]
        public void ABrokenFileKeepsTheRulesInForceAndIsTriedOnce()
        {
            using (Session s = new Session())
            {
                // "[zzz" opens a flow sequence that never closes, so the YAML cannot be read.
                File.WriteAllText(s.RulesFile, "version: 0.1.0\nrocks:\n  nameStartsWith: [zzz\n");
                // The write time is pushed a minute ahead so the file looks newer than when it was
                // last read.
                File.SetLastWriteTimeUtc(s.RulesFile, DateTime.UtcNow.AddMinutes(1));
                s.Run("wait 1");

                Assert.Equal(1, Count(s.Output, "could not be read, the rules stay as they are"));
                // The rules in force before the broken write still apply.
                Assert.True(Session.BuiltIn("rocks").MatchesName("boulder1"));
                Assert.False(Session.BuiltIn("rocks").MatchesName("zzz1"));

                // Another wait with the same broken file does not retry, so the message count
                // stays at one.
                s.Run("wait 2");
                Assert.Equal(1, Count(s.Output, "could not be read"));
            }
        }

        [Fact]
        public void AnUnknownCategoryKeyIsReported()
        {
            using (Session s = new Session(null, false))
            {
                // "Trees" differs from "trees" only by case and "bogus" is no category. Each is
                // reported, while the valid rocks entry from Mine is still applied.
                File.WriteAllText(s.RulesFile, "version: 0.1.0\nTrees:\n  nameContains: [stub]\nbogus:\n  nameContains: [x]\n" + Mine);
                s.Host.Load();

                Assert.Contains("solrorio.XRays.names.yaml holds no category named \"Trees\".", s.Output);
                Assert.Contains("solrorio.XRays.names.yaml holds no category named \"bogus\".", s.Output);
                Assert.DoesNotContain("no category named \"rocks\"", s.Output);
                // Keys compare with case: the trees take no rules from "Trees".
                Assert.False(Session.BuiltIn("trees").MatchesName("stub1"));
                Assert.True(Session.BuiltIn("rocks").MatchesName("zzz1"));
            }
        }

        [Fact]
        public void TheFileNameSettingIsFollowed()
        {
            using (Session s = new Session())
            {
                s.Run("set Files/Name rules file=missing.yaml", "wait 1");

                // Found nowhere: every category is left without name rules.
                Assert.Contains("XRays: missing.yaml is missing everywhere", s.Output);
                Assert.False(Session.BuiltIn("rocks").MatchesName("boulder1"));
                // A name found nowhere is not created in the config folder.
                Assert.False(File.Exists(Path.Combine(s.ConfigDir, "missing.yaml")));

                // A name found in the plug-ins folder is copied into the config folder and read.
                string plugins = Path.Combine(s.Root, "plugins");
                Directory.CreateDirectory(plugins);
                File.WriteAllText(Path.Combine(plugins, "mine.yaml"), Mine);
                // Padding names the same file.
                s.Plugin.NameRulesFileName.Value = "  mine.yaml ";
                s.Run("wait 1");
                Assert.True(File.Exists(Path.Combine(s.ConfigDir, "mine.yaml")));
                Assert.True(Session.BuiltIn("rocks").MatchesName("zzz1"));

                // An empty name falls back to the default file.
                s.Run("set Files/Name rules file=", "wait 1");
                Assert.True(Session.BuiltIn("rocks").MatchesName("boulder1"));
                Assert.False(Session.BuiltIn("rocks").MatchesName("zzz1"));
            }
        }

        [Fact]
        public void AChangedFileIsReadAgainOnce()
        {
            using (Session s = new Session())
            {
                // The count taken at session start is the baseline; a wait with no change must add
                // no read.
                int reads = Count(s.Output, "Name rules read from");
                s.Run("wait 1");
                Assert.Equal(reads, Count(s.Output, "Name rules read from"));

                // The new text carries the current stamp, so it is read rather than replaced.
                File.WriteAllText(s.RulesFile, "version: 0.1.0\n" + Mine);
                File.SetLastWriteTimeUtc(s.RulesFile, DateTime.UtcNow.AddMinutes(1));
                s.Run("wait 1");
                Assert.True(Session.BuiltIn("rocks").MatchesName("zzz1"));
                Assert.False(Session.BuiltIn("rocks").MatchesName("boulder1"));

                s.Run("wait 2");
                // After the read, another wait leaves the count at exactly one more than the
                // baseline.
                Assert.Equal(reads + 1, Count(s.Output, "Name rules read from"));
            }
        }
    }
}
