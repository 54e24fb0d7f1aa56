/*
 * Tests pin down how a category decides whether an object name belongs to it. One shared rule set
 * is walked through each kind of match and exclude, and separate facts cover exact-name
 * categories, empty or null entries, a pattern that cannot be built, and when a category counts as
 * having any name rule at all. Each test opens a Session in a using block, and some read its
 * Output to check what was reported.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace XRays.Tests
{
    // The order of Category.MatchesName: exclude first and always winning, then the prefixes,
    // "contains" and the patterns, all ignoring case; a name category compares the exact name.
    public class NameRuleTests
    {
        /// <summary>
        /// A fresh category is built on each call with one entry per list, so each inline case
        /// below is decided by a single rule or by one rule plus one exclude.
        /// </summary>
        private static Category Ruled()
        {
            return new Category
            {
                Key = "test-ruled",
                NameStartsWith = new[] { "rock" },
                NameContains = new[] { "stone" },
                NameMatches = new[] { "^cliff[0-9]" },
                NameExcludes = new[] { "copper" },
                NameExcludesMatches = new[] { "_tin$" },
            };
        }

        /// <summary>
        /// "Cliff2" matches the lowercase "^cliff[0-9]", so patterns ignore case. "rock4_copper"
        /// passes the prefix but contains "copper". "rock_tin" and "cliff3_tin" are dropped by the
        /// "_tin$" pattern. "tree" meets no rule.
        /// </summary>
        [Theory]
        [InlineData("ROCK1", true)]
        [InlineData("big_Stone", true)]
        [InlineData("Cliff2", true)]
        [InlineData("rock4_copper", false)]
        [InlineData("stone_COPPER", false)]
        [InlineData("cliff3_tin", false)]
        [InlineData("rock_tin", false)]
        [InlineData("tree", false)]
        public void AnExcludeWinsOverEveryMatch(string name, bool caught)
        {
            using (Session s = new Session())
            {
                Assert.Equal(caught, Ruled().MatchesName(name));
            }
        }

        [Fact]
        public void ANameCategoryComparesTheExactNameWithCase()
        {
            using (Session s = new Session())
            {
                // Unlike the rule lists, this compares the whole name with case, so neither other
                // casings nor prefix or substring forms such as "Rock1" or "Big Rock" are caught.
                Category rock = Category.ForName("Rock");

                Assert.True(rock.MatchesName("Rock"));
                Assert.False(rock.MatchesName("rock"));
                Assert.False(rock.MatchesName("ROCK"));
                Assert.False(rock.MatchesName("Rock1"));
                Assert.False(rock.MatchesName("Big Rock"));
            }
        }

        [Fact]
        public void EmptyEntriesCatchNothing()
        {
            using (Session s = new Session())
            {
                // An empty prefix or substring occurs in every string, and an empty pattern
                // matches anywhere, so a false result shows such entries are skipped; the null in
                // NameContains must not throw either.
                Category empty = new Category
                {
                    Key = "test-empty",
                    NameStartsWith = new[] { "" },
                    NameContains = new[] { "", null },
                    NameMatches = new[] { "" },
                };
                Assert.False(empty.MatchesName("anything"));

                // Empty excludes drop nothing either: the prefix still catches the name.
                Category excludes = new Category
                {
                    Key = "test-empty-excludes",
                    NameStartsWith = new[] { "", "rock" },
                    NameExcludes = new[] { "" },
                    NameExcludesMatches = new[] { "" },
                };
                Assert.True(excludes.MatchesName("rock1"));
                // "tree" is still not caught, so the empty prefix beside "rock" adds nothing.
                Assert.False(excludes.MatchesName("tree"));
            }
        }

        [Fact]
        public void ABadPatternMatchesNothingAndIsReportedOnce()
        {
            using (Session s = new Session())
            {
                // The built patterns are kept for the whole process: a pattern of its own.
                string bad = "([bad" + Guid.NewGuid().ToString("N");
                // "([bad" leaves a group and a character class unclosed, so Regex cannot build it;
                // it is placed in both the match and the exclude lists.
                Category category = new Category
                {
                    Key = "test-bad-pattern",
                    NameMatches = new[] { bad, "^ok" },
                    NameExcludesMatches = new[] { bad },
                };

                // Even the bad pattern's own text is not caught, because the pattern matches
                // nothing and "^ok" does not apply.
                Assert.False(category.MatchesName(bad));
                Assert.False(category.MatchesName("other"));
                // The bad pattern neither sinks the good one nor excludes anything.
                Assert.True(category.MatchesName("ok_1"));
                Assert.True(category.MatchesName("OK_2"));

                string report = "bad name pattern, it matches nothing: " + bad;
                // The bad pattern was met in two lists over four calls, yet the report must appear
                // exactly once; Regex.Escape keeps its brackets literal in the search.
                Assert.Single(Regex.Matches(s.Output, Regex.Escape(report)));
            }
        }

        [Fact]
        public void ExcludeListsAloneAreNoNameMatch()
        {
            using (Session s = new Session())
            {
                Category excludesOnly = new Category
                {
                    Key = "test-excludes",
                    NameExcludes = new[] { "copper" },
                    NameExcludesMatches = new[] { "^giant_" },
                    NameStartsWith = new string[0],
                };
                // Exclude lists plus an empty prefix array give no name match, while any single
                // positive list or an exact-name category does.
                Assert.False(excludesOnly.HasNameMatch);

                Assert.True(new Category { Key = "a", NameStartsWith = new[] { "rock" } }.HasNameMatch);
                Assert.True(new Category { Key = "b", NameContains = new[] { "stone" } }.HasNameMatch);
                Assert.True(new Category { Key = "c", NameMatches = new[] { "^cliff" } }.HasNameMatch);
                Assert.True(Category.ForName("Rock").HasNameMatch);
            }
        }
    }
}
