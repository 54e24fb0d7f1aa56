/*
 * Each test opens a Session, drives the plug-in through Session.Run commands such as set, press,
 * aim, click, hover, wait, spawn, menu and show, and asserts on the text those commands return, on
 * Session.Output, on the config and rules files, or on the hidden state of named world objects.
 * The private helpers at the end read that state: Woodpanel and PanelOpen find the control panel
 * under Jötunn's GUIManager, and Parts with AssertOption map each world option to the objects and
 * settings it switches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace XRays.Tests
{
    // One test per job of the plug-in, each driven as the host drives it and judged by what it
    // leaves in the world, the panel, the config file or the log.
    public class JobTests
    {
        /// <summary>
        /// The six world options, each also used as its hotkey's key under Show/hide hotkeys, as
        /// its panel row label and as the start of its on-screen message.
        /// </summary>
        private static readonly string[] WorldOptions = { "Terrain", "Water", "Clouds", "Mist", "Player", "HUD" };

        [Fact]
        public void Job01_Load_BindsMigratesReadsRulesPatchesAndLogs()
        {
            // An old-layout file: the category modifier under [Hotkeys] and the panel key under
            // [General] must reappear in the General hotkeys section, the modifier joined to F9 as
            // the pick-category chord.
            string old = "[Hotkeys]\nCategory modifier = LeftAlt\n\n[General]\nShow/hide panel = F7\n";
            using (Session session = new Session(old))
            {
                string config = File.ReadAllText(session.ConfigFile);
                foreach (string section in new[] { "General", "General hotkeys", "Show/hide hotkeys", "Selection", "Display", "Refresh", "Logging", "Setup", "Files" })
                {
                    Assert.Contains("[" + section + "]", config);
                }
                string hotkeys = Section(config, "General hotkeys");
                Assert.Contains("Pick category = F9 + LeftAlt", hotkeys);
                Assert.Contains("Open/close control panel = F7", hotkeys);
                Assert.DoesNotContain("[Hotkeys]", config);
                Assert.DoesNotContain("Category modifier =", config);
                Assert.DoesNotContain("Show/hide panel =", config);
                Assert.Contains("Name rules read from solrorio.XRays.names.yaml.", session.Output);
                Assert.Contains("XRays 0.1.0 loaded.", session.Output);
                // The menu command opens the pause menu, whose output tells whether the plug-in's
                // entry was added.
                Assert.Contains("Pause menu: entry added (XRays).", session.Run("menu"));
            }
        }

        [Fact]
        public void Job02_WorldOptions_HiddenAndShownByTheirHotkeys()
        {
            using (Session session = new Session())
            {
                // The first pass binds F1 to F6 in option order and presses each to hide it; the
                // second presses the same keys again, which must show each option back.
                foreach (bool hide in new[] { true, false })
                {
                    for (int i = 0; i < WorldOptions.Length; i++)
                    {
                        // Each press is followed by a short wait before the message and the
                        // option's parts are checked.
                        string output = session.Run("set Show/hide hotkeys/" + WorldOptions[i] + "=F" + (i + 1), "press F" + (i + 1), "wait 0.1");
                        Assert.Contains("[Message TopLeft] " + WorldOptions[i] + (hide ? " hidden" : " shown"), output);
                        AssertOption(WorldOptions[i], hide);
                    }
                }
            }
        }

        [Fact]
        public void Job03_Pick_TogglesTheObjectUnderTheCrosshair()
        {
            using (Session session = new Session())
            {
                // aim sets the crosshair on the named object; the same Pick key then toggles it,
                // and on terrain or the water surface it toggles the whole world option instead.
                session.Run("set Show/hide hotkeys/Pick=F6", "spawn - crate 0 1.6 10");
                Assert.Contains("crate: hidden", session.Run("aim crate", "press F6"));
                Assert.True(Session.Hidden("crate"));
                Assert.Contains("crate: shown", session.Run("press F6"));
                Assert.False(Session.Hidden("crate"));
                Assert.Contains("Terrain hidden", session.Run("aim Terrain", "press F6"));
                AssertOption("Terrain", true);
                Assert.Contains("Water hidden", session.Run("aim WaterSurface", "press F6"));
                AssertOption("Water", true);
                // Clouds can be aimed at yet are not something Pick takes, so the press only
                // reports nothing found.
                Assert.Contains("Nothing under the cursor", session.Run("aim Clouds", "press F6"));
            }
        }

        [Fact]
        public void Job04_PickCategory_TogglesTheWholeCategoryWithItsCount()
        {
            using (Session session = new Session())
            {
                // Two rocks far apart and two crates are spawned; the count in each message is the
                // number of objects the category hid or showed.
                session.Run("spawn MineRock5 rockA 0 1.6 10", "spawn MineRock5 rockB 20 1.6 10",
                    "spawn - crate -10 1.6 10", "spawn - crate -20 1.6 30");
                Assert.Contains("Rocks: hidden (2)", session.Run("aim rockA", "press LeftControl+F9"));
                Assert.True(Session.Hidden("rockA") && Session.Hidden("rockB"));
                Assert.Contains("Rocks: shown (2)", session.Run("press LeftControl+F9"));
                Assert.False(Session.Hidden("rockA") || Session.Hidden("rockB"));
                // A crate carries no component, so the pick forms a category from its name: both
                // crates go, the count reads 2, and the rocks stay shown.
                Assert.Contains("crate: hidden (2)", session.Run("aim crate", "press LeftControl+F9"));
                Assert.True(Session.Hidden("crate"));
                Assert.False(Session.Hidden("rockA"));
            }
        }

        [Fact]
        public void Job05_Reveal_ShowsTheCheckedOptionsThenBringsThemBack()
        {
            using (Session session = new Session())
            {
                // Terrain is hidden first through its own key, so Reveal has something to show.
                session.Run("set Show/hide hotkeys/Reveal=F6", "set Show/hide hotkeys/Terrain=F7", "press F7");
                Assert.Contains("All options shown", session.Run("press F6"));
                AssertOption("Terrain", false);
                Assert.Contains("Options restored", session.Run("press F6"));
                AssertOption("Terrain", true);
                AssertOption("Clouds", false);
                // With Terrain shown again no option is hidden, so Reveal hides all six instead;
                // the next press brings back the all-shown state it started from, every
                // CaptureOptions flag false.
                Assert.Contains("All options hidden", session.Run("press F7", "press F6"));
                foreach (string option in WorldOptions)
                {
                    AssertOption(option, true);
                }
                session.Run("press F6");
                Assert.All(session.Plugin.Visibility.CaptureOptions(), Assert.False);
            }
        }

        [Fact]
        public void Job06_ControlPanel_OpensWithItsRowsAndCloses()
        {
            using (Session session = new Session())
            {
                // Panel height is set before the first opening, so the built panel takes 500 as
                // its height.
                session.Run("set Show/hide hotkeys/Terrain=F6", "set Display/Panel height=500",
                    "spawn MineRock5 rockA 0 1.6 10", "spawn MineRock5 rockB 20 1.6 10", "aim rockA");
                string shown = session.Run("press F8", "show");
                Assert.True(PanelOpen());
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                List<string> labels = new List<string>();
                // Takes each row line with a checkbox, a label and a count after three spaces;
                // eleven such rows must appear, already in ordinal label order.
                foreach (Match row in Regex.Matches(shown, @"^panel: \[[ x]\] ([^\[\r\n]+?)   \d+\r?$", RegexOptions.Multiline))
                {
                    labels.Add(row.Groups[1].Value);
                }
                List<string> sorted = new List<string>(labels);
                sorted.Sort(string.CompareOrdinal);
                Assert.Equal(11, labels.Count);
                Assert.Equal(sorted, labels);
                Assert.Contains("[ ] Rocks   2", shown);
                foreach (string option in WorldOptions)
                {
                    Assert.Contains("[ ] " + option, shown);
                }
                Assert.Contains("Under the cursor: rockA  ·  Category: Rocks", shown);
                Assert.Contains("Hidden objects: 0", shown);
                // The hotkey legend lists only bound keys: Terrain was bound to F6 and water was
                // left unbound.
                Assert.Contains("F6 : terrain", shown);
                Assert.DoesNotContain(": water", shown);
                Assert.Equal(500f, Woodpanel().GetComponent<RectTransform>().sizeDelta.y);
                // The panel is open when the loop starts, so the first entry closes it with F8
                // alone; the others reopen it and close it by Escape or Close, and the cursor must
                // lock again each time.
                string[][] closings = { new[] { "press F8" }, new[] { "press F8", "press Escape" }, new[] { "press F8", "click Close" } };
                foreach (string[] lines in closings)
                {
                    session.Run(lines);
                    Assert.False(PanelOpen(), lines[lines.Length - 1]);
                    Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                }
            }
        }

        [Fact]
        public void Job07_PanelCheckboxes_HideAndShowEachCategoryAndOption()
        {
            // Each row gives a panel label, the component to spawn with ('-' for none, so only its
            // name places it) and the object name; grass_patch is already in the world.
            string[][] rows =
            {
                new[] { "Trees", "TreeBase", "tree1" }, new[] { "Ores", "-", "copper_vein" },
                new[] { "Rocks", "MineRock", "rock1" }, new[] { "Pickable resources", "Pickable", "berries" },
                new[] { "Build pieces", "Piece", "wall" }, new[] { "Creatures", "Character", "boar" },
                new[] { "Ground items", "ItemDrop", "coins" }, new[] { "Crops", "Plant", "carrot" },
                new[] { "Spawners", "SpawnArea", "nest" }, new[] { "Locations", "Location", "ruin" },
                new[] { "Grass / vegetation", null, "grass_patch" },
            };
            using (Session session = new Session())
            {
                for (int i = 0; i < rows.Length; i++)
                {
                    if (rows[i][1] != null)
                    {
                        session.Run("spawn " + rows[i][1] + " " + rows[i][2] + " " + (i * 5) + " 0 60");
                    }
                }
                session.Run("press F8");
                foreach (string[] row in rows)
                {
                    // Clicking a label twice must hide and then show that category's sample
                    // object.
                    session.Run("click " + row[0]);
                    Assert.True(Session.Hidden(row[2]), row[0]);
                    session.Run("click " + row[0]);
                    Assert.False(Session.Hidden(row[2]), row[0]);
                }
                foreach (string option in WorldOptions)
                {
                    session.Run("click " + option, "wait 0.1");
                    AssertOption(option, true);
                    session.Run("click " + option, "wait 0.1");
                    AssertOption(option, false);
                }
            }
        }

        [Fact]
        public void Job08_PanelButtons_HideRevealRestoreHideAllShowAll()
        {
            using (Session session = new Session())
            {
                session.Run("spawn MineRock5 rockA 0 1.6 10");
                // With nothing hidden the first button reads Hide, and clicking it hides every
                // option and the rock too.
                Assert.Contains("[Hide]", session.Run("press F8", "show"));
                session.Run("click Hide", "wait 0.1");
                foreach (string option in WorldOptions)
                {
                    AssertOption(option, true);
                }
                Assert.True(Session.Hidden("rockA"));
                Assert.Contains("[Hide]", session.Run("click Show all", "wait 0.1", "show"));
                AssertOption("HUD", false);
                Assert.False(Session.Hidden("rockA"));
                // Once an option is hidden the button becomes Reveal; revealing turns it into
                // Restore, and restoring hides Terrain again and returns the Reveal label.
                Assert.Contains("[Reveal]", session.Run("click Terrain", "show"));
                Assert.Contains("[Restore]", session.Run("click Reveal", "show"));
                AssertOption("Terrain", false);
                Assert.Contains("[Reveal]", session.Run("click Restore", "show"));
                AssertOption("Terrain", true);
                session.Run("click Hide all", "wait 0.1");
                foreach (string option in WorldOptions)
                {
                    AssertOption(option, true);
                }
                Assert.True(Session.Hidden("rockA"));
            }
        }

        [Fact]
        public void Job09_SaveAndRestoreSetup_KeptInTheConfig()
        {
            using (Session session = new Session())
            {
                // Terrain and Rocks are hidden through their rows, then Save setup writes their
                // keys, lowercased and comma-separated, to the config.
                session.Run("spawn MineRock5 rockA 0 1.6 10", "press F8", "click Terrain", "click Rocks", "click Save setup");
                Assert.Contains("Saved setup = terrain,rocks", File.ReadAllText(session.ConfigFile));
                session.Run("click Show all");
                Assert.False(Session.Hidden("Terrain") || Session.Hidden("rockA"));
                Assert.Contains("Setup restored", session.Run("click Restore setup"));
                Assert.True(Session.Hidden("Terrain") && Session.Hidden("rockA"));
                Assert.Contains("[x] Rocks", session.Run("show"));
            }
        }

        [Fact]
        public void Job10_Tooltips_ShowAfterADelayAndGoWhenSwitchedOff()
        {
            using (Session session = new Session())
            {
                // Right after the hover no tip shows; half a second later the Trees tip does.
                string early = session.Run("press F8", "hover Trees", "show");
                Assert.DoesNotContain("tip: ", early);
                Assert.Contains("tip: Every tree", session.Run("wait 0.5", "show"));
                // The Show tooltips checkbox writes false to the config, and then even a full
                // second of hovering brings no tip.
                string off = session.Run("click Show tooltips", "show");
                Assert.DoesNotContain("tip: ", off);
                Assert.Contains("Show tooltips = false", File.ReadAllText(session.ConfigFile));
                Assert.DoesNotContain("tip: ", session.Run("hover Rocks", "wait 1", "show"));
                // Setting the config value back to true ticks the checkbox again and tips return.
                string on = session.Run("set Display/Show tooltips=true", "hover Trees", "wait 1", "show");
                Assert.Contains("[x] Show tooltips", on);
                Assert.Contains("tip: Every tree", on);
            }
        }

        [Fact]
        public void Job11_PauseMenuRow_OpensThePanelAndGoesWithEnable()
        {
            using (Session session = new Session())
            {
                Assert.Contains("menu: Continue | Settings | XRays | Logout", session.Run("menu", "show"));
                session.Run("click XRays");
                Assert.True(PanelOpen());
                Assert.False(Menu.IsVisible());
                // A second menu command while the panel is open closes the panel and leaves the
                // pause menu shut.
                session.Run("menu");
                Assert.False(PanelOpen());
                Assert.False(Menu.IsVisible());
                // After Enable is set false and half a second passes, the row is gone from the
                // pause menu.
                session.Run("set General/Enable=false", "wait 0.5");
                Assert.Contains("menu: Continue | Settings | Logout", session.Run("menu", "show"));
            }
        }

        [Fact]
        public void Job12_Enable_OffShowsAllAndStopsHotkeysOnBringsBack()
        {
            using (Session session = new Session())
            {
                session.Run("set Show/hide hotkeys/Terrain=F6", "press F6", "press F8");
                Assert.Contains("XRays disabled", session.Run("set General/Enable=false"));
                AssertOption("Terrain", false);
                Assert.False(PanelOpen());
                session.Run("press F6", "press F8");
                AssertOption("Terrain", false);
                Assert.False(PanelOpen());
                Assert.Contains("XRays enabled", session.Run("set General/Enable=true"));
                AssertOption("Terrain", true);
            }
        }

        [Fact]
        public void Job13_NameRulesFile_CopiedAndReadAgainWhenChanged()
        {
            using (Session session = new Session())
            {
                Assert.Contains("Name rules file copied to solrorio.XRays.names.yaml.", session.Output);
                Assert.Contains("nameStartsWith: [rock, boulder, stone, cliff]", File.ReadAllText(session.RulesFile));
                // The new rules send names starting with crate to rocks and name a category,
                // bogus, that does not exist.
                File.WriteAllText(session.RulesFile, "version: 0.1.0\nrocks:\n  nameStartsWith: [crate]\nbogus:\n  nameContains: [x]\n");
                // The write time is set a minute ahead so the change is seen as newer than the
                // file already read.
                File.SetLastWriteTimeUtc(session.RulesFile, DateTime.UtcNow.AddMinutes(1));
                // After a second's wait the rules are read again: a warning names the unknown
                // category, and a crate with no component now counts as a rock.
                string output = session.Run("wait 1", "spawn - crate1 0 1.6 10", "aim crate1", "press LeftControl+F9");
                Assert.Contains("Name rules read from solrorio.XRays.names.yaml.", output);
                Assert.Contains("holds no category named \"bogus\"", output);
                Assert.Contains("Rocks: hidden (1)", output);
                Assert.True(Session.Hidden("crate1"));
            }
        }

        [Fact]
        public void Job14_PeriodicRefresh_HidesLaterObjectsAndKeepsNameScans()
        {
            using (Session session = new Session())
            {
                // rockA's pick hides Rocks; rockB carries MineRock5 and boulder2 carries nothing,
                // so only a name rule can place it.
                session.Run("spawn MineRock5 rockA 0 1.6 10", "aim rockA", "press LeftControl+F9",
                    "spawn MineRock5 rockB 20 1.6 10", "spawn - boulder2 -20 1.6 10");
                Assert.False(Session.Hidden("rockB"));
                // Within 2.1 seconds the typed rock is caught up; the name-only boulder is not
                // yet, and is hidden only after four seconds more.
                session.Run("wait 2.1");
                Assert.True(Session.Hidden("rockB"));
                Assert.False(Session.Hidden("boulder2"));
                session.Run("wait 4");
                Assert.True(Session.Hidden("boulder2"));
            }
        }

        [Fact]
        public void Job15_LogCursorInfo_WritesTheReadOutWhenItChanges()
        {
            using (Session session = new Session())
            {
                // Cursor logging is on and rockA aimed at; the read-out is written only while the
                // panel is open and only when what is under the cursor changes.
                session.Run("set Logging/Log cursor info=true", "spawn MineRock5 rockA 0 1.6 10", "spawn MineRock5 rockB 20 1.6 10", "aim rockA");
                Assert.Contains("[Info   : XRays] Under the cursor: rockA  ·  Category: Rocks  |  Game types", session.Run("press F8", "wait 1"));
                Assert.DoesNotContain("Under the cursor", session.Run("wait 1"));
                Assert.Contains("[Info   : XRays] Under the cursor: rockB", session.Run("aim rockB", "wait 1"));
                Assert.DoesNotContain("Under the cursor", session.Run("press F8", "aim rockA", "wait 1"));
            }
        }

        [Fact]
        public void Job16_LogReconcileTiming_WritesPhaseTimingsWhileHidden()
        {
            using (Session session = new Session())
            {
                session.Run("set Show/hide hotkeys/Terrain=F6");
                // With the setting off, an option kept hidden over 2.5 seconds writes no timing
                // line.
                Assert.DoesNotContain("Reconcile timing over", session.Run("press F6", "wait 2.5", "press F6"));
                string output = session.Run("set Logging/Log reconcile timing=true", "press F6", "wait 2.5");
                // With it on and Terrain hidden, the line gives the period, the pass count, the
                // total and each phase, terrain among them.
                Assert.Matches(@"Reconcile timing over \d\.\d s \(\d+ pass(es)?\), all in ms: total .* \| terrain ", output);

                // The total is a pass's time, the sum of its phases.
                ReconcileTiming.Tick(1f);
                int start = session.Output.Length;
                ReconcileTiming.Begin();
                System.Threading.Thread.Sleep(20);
                ReconcileTiming.Mark("terrain");
                System.Threading.Thread.Sleep(20);
                ReconcileTiming.Mark("apply");
                ReconcileTiming.Tick(1f);
                Match line = Regex.Match(session.Output.Substring(start), @"total ([\d.]+) .* \| terrain ([\d.]+) .* \| apply ([\d.]+) ");
                Assert.True(line.Success);
                double[] ms = Array.ConvertAll(new[] { line.Groups[1].Value, line.Groups[2].Value, line.Groups[3].Value },
                    value => double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                // The total must lie within 0.2 ms of terrain plus apply, so with phases near 20
                // ms each it reads about 40.
                Assert.InRange(ms[0], ms[1] + ms[2] - 0.2, ms[1] + ms[2] + 0.2);
            }
        }

        [Fact]
        public void Job17_SceneLoad_PanelBuiltAgainAtNextOpening()
        {
            using (Session session = new Session())
            {
                session.Run("press F8", "press F8");
                GameObject first = Woodpanel();
                // The scene load removes the panel built by the first opening; the next F8 builds
                // a new one, which must open with its rows.
                session.Run("scene", "press F8");
                Assert.True(first == null);
                Assert.True(PanelOpen());
                Assert.Contains("panel: [ ] Rocks", session.Run("show"));
            }
        }

        [Fact]
        public void Job18_Unload_PatchesAndRowOutPanelClosedAllShown()
        {
            using (Session session = new Session())
            {
                session.Run("set Show/hide hotkeys/Terrain=F6", "press F6", "menu", "click XRays");
                Assert.True(PanelOpen());
                session.Host.Unload();
                AssertOption("Terrain", false);
                Assert.False(PanelOpen());
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.Contains("menu: Continue | Settings | Logout", session.Run("menu", "show"));
                // Harmony gives null for a method with no patches; either way the plug-in's GUID
                // must not be among the owners of patches on Menu.Show.
                Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Menu), "Show"));
                Assert.True(patches == null || !patches.Owners.Contains(XRays.PluginGUID));
            }
        }

        // The part of the config file under one section header.
        private static string Section(string config, string name)
        {
            int start = config.IndexOf("[" + name + "]", StringComparison.Ordinal);
            Assert.True(start >= 0, "no section " + name);
            // Ends at the next line starting with '[', the next header; for the last section it
            // runs to the end of the file.
            int end = config.IndexOf("\n[", start, StringComparison.Ordinal);
            return end < 0 ? config.Substring(start) : config.Substring(start, end - start);
        }

        private static GameObject Woodpanel()
        {
            // The panel is the child named Woodpanel under GUIManager.CustomGUIFront; null means
            // no panel is there.
            Transform found = GUIManager.CustomGUIFront.transform.Find("Woodpanel");
            return found != null ? found.gameObject : null;
        }

        private static bool PanelOpen()
        {
            GameObject panel = Woodpanel();
            return panel != null && panel.activeSelf;
        }

        // Each thing a world option hides, true where it is hidden now.
        private static bool[] Parts(string option)
        {
            switch (option)
            {
                case "Water": return new[] { Session.Hidden("WaterSurface"), Session.Hidden("Water") };
                case "Clouds": return new[] { Session.Hidden("Clouds"), Session.Hidden("RainClouds"), Session.Hidden("RainCloudsDownside") };
                // Mist counts as hidden when the Mist object is hidden and scene fog is off.
                case "Mist": return new[] { Session.Hidden("Mist"), !RenderSettings.fog };
                case "HUD":
                    // For HUD, the main HUD root must be inactive and the enemy plates'
                    // CanvasGroup, when there is one, fully transparent; with no CanvasGroup the
                    // plates count as shown.
                    CanvasGroup plates = EnemyHud.instance.m_hudRoot.GetComponent<CanvasGroup>();
                    return new[] { !Hud.instance.m_rootObject.activeSelf, plates != null && plates.alpha == 0f };
                default: return new[] { Session.Hidden(option) };
            }
        }

        private static void AssertOption(string option, bool hidden)
        {
            // Every part must match: an option half hidden fails both ways, and the message names
            // the option and the state expected.
            Assert.True(Array.TrueForAll(Parts(option), part => part == hidden), option + (hidden ? " is not hidden" : " is not shown"));
        }
    }
}
