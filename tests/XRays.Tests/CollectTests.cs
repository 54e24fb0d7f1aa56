/*
 * Each test builds a small world through Session.Run spawn commands, then reads a category's
 * collected roots by name and checks which objects it takes and which it leaves out. From the
 * commands used, a spawn gives a component type or '-' for none, a name, x y z, and optionally the
 * name of a parent. Built-in categories come from Session.BuiltIn, while ad hoc Category objects
 * with a test key try name rules alone.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace XRays.Tests
{
    // What Categories.CollectRoots takes: typed roots, named roots, provided roots, and what the
    // name scan leaves out.
    public class CollectTests
    {
        /// <summary>
        /// Invalidating the key first means each call collects afresh for that key; the roots are
        /// turned into their names in the order CollectRoots yields them.
        /// </summary>
        private static List<string> Names(Category category)
        {
            Categories.Invalidate(category.Key);
            List<string> names = new List<string>();
            foreach (GameObject root in Categories.CollectRoots(category))
            {
                names.Add(root.name);
            }
            return names;
        }

        [Fact]
        public void TypedRootsAreTheComponentsOwnObjects()
        {
            using (Session s = new Session())
            {
                // berry carries Pickable and sits under bush, which has no component; the
                // exact-equality check below shows the pickable roots are berry alone, not its
                // parent.
                s.Run("spawn TreeBase oak 5 0 5",
                    "spawn TreeLog log 6 0 5",
                    "spawn - bush 7 0 5",
                    "spawn Pickable berry 7 0 5 bush");

                List<string> trees = Names(Session.BuiltIn("trees"));
                Assert.Contains("oak", trees);
                Assert.Contains("log", trees);

                List<string> pickable = Names(Session.BuiltIn("pickable"));
                Assert.Equal(new[] { "berry" }, pickable);
            }
        }

        [Fact]
        public void TheShippedRulesSortOresFromRocks()
        {
            using (Session s = new Session())
            {
                // Three objects carry MineRock5 yet split between ores and rocks by name, while
                // MineRock_Tin and boulder1 carry nothing and are placed by name rules alone.
                s.Run("spawn MineRock5 rock4_copper 0 0 10",
                    "spawn MineRock5 Rock_3 2 0 10",
                    "spawn MineRock5 giant_ribs 4 0 10",
                    "spawn - MineRock_Tin 6 0 10",
                    "spawn - Settings 8 0 10",
                    "spawn - boulder1 10 0 10");

                List<string> ores = Names(Session.BuiltIn("ores"));
                Assert.Contains("rock4_copper", ores);
                Assert.Contains("giant_ribs", ores);
                Assert.Contains("MineRock_Tin", ores);
                Assert.DoesNotContain("Rock_3", ores);
                Assert.DoesNotContain("Settings", ores);
                Assert.DoesNotContain("boulder1", ores);

                // An excluded name is dropped from rocks even though it carries MineRock5.
                List<string> rocks = Names(Session.BuiltIn("rocks"));
                Assert.Contains("Rock_3", rocks);
                Assert.Contains("boulder1", rocks);
                Assert.DoesNotContain("rock4_copper", rocks);
                Assert.DoesNotContain("giant_ribs", rocks);
                Assert.DoesNotContain("MineRock_Tin", rocks);
            }
        }

        [Fact]
        public void TheClutterTakesTheGrassrootItself()
        {
            using (Session s = new Session())
            {
                // Nothing is spawned: grassroot and grass_patch are already in the session's
                // world.
                List<string> clutter = Names(Session.BuiltIn("clutter"));
                Assert.Contains("grassroot", clutter);
                Assert.Contains("grass_patch", clutter);
            }
        }

        [Fact]
        public void ANameRuleTakesOnlyTheTopmostMatchingNodeNoTypedOne()
        {
            using (Session s = new Session())
            {
                // crate_lid sits under crate_big and crate_inner under crate_built, which carries
                // Piece; both children match the "crate" prefix.
                s.Run("spawn - crate_big 0 0 10",
                    "spawn - crate_lid 0 0 10 crate_big",
                    "spawn Piece crate_built 3 0 10",
                    "spawn - crate_inner 3 0 10 crate_built");
                Category crates = new Category { Key = "test-crates", NameStartsWith = new[] { "crate" } };

                List<string> found = Names(crates);

                Assert.Contains("crate_big", found);
                Assert.DoesNotContain("crate_lid", found);
                // The typed owner (build pieces) keeps its node, and its matching parts are taken.
                Assert.DoesNotContain("crate_built", found);
                Assert.Contains("crate_inner", found);
                // Exactly two roots: neither the nested lid nor the typed owner adds a third.
                Assert.Equal(2, found.Count);
            }
        }

        [Fact]
        public void CreaturesSkipOnlyTheLocalPlayer()
        {
            using (Session s = new Session())
            {
                s.Run("spawn Character wolf 0 0 10", "spawn Player other_player 3 0 10");

                // The session's own local player is the object named Player; a second object with
                // the Player component stays among the creatures.
                List<string> creatures = Names(Session.BuiltIn(Categories.CreaturesKey));

                Assert.Contains("wolf", creatures);
                Assert.Contains("other_player", creatures);
                Assert.DoesNotContain("Player", creatures);
            }
        }

        [Fact]
        public void NameScansLeaveOutAnotherCategorysProvidedRoots()
        {
            using (Session s = new Session())
            {
                // fern_under is placed under grassroot, a root the clutter category provides, and
                // fern_free stands on its own.
                s.Run("spawn - fern_under 3 0 8 grassroot", "spawn - fern_free 5 0 8");
                Category ferns = new Category { Key = "test-ferns", NameContains = new[] { "fern" } };

                Assert.Equal(new[] { "fern_free" }, Names(ferns));
                // The provided root itself is left out as well.
                Assert.Empty(Names(Category.ForName("grassroot")));
            }
        }
    }
}
