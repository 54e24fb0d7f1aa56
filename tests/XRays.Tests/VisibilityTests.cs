/*
 * Each test builds its own Session, drives it through text commands ("set", "press", "spawn",
 * "aim", "wait") and then checks the plugin's VisibilityManager, the PickService result or Unity
 * state directly. Renderers, HUD canvas groups and the global fog flag are set to known values
 * first, so each test can show that hiding keeps the earlier value and that showing puts it back.
 */
using Example;
using UnityEngine;
using Xunit;

namespace XRays.Tests
{
    // The reveal's merge, the picker's order and hidden hits, and what hiding puts back: the
    // renderer states, the creature plates and the render fog.
    public class VisibilityTests
    {
        private static PickResult Pick(Session s, string aim)
        {
            // The aim command points the view at the named spawned object, so the pick that
            // follows runs along that line of sight.
            s.Run("aim " + aim);
            // Passing the session's VisibilityManager is what lets the result tell hidden hits
            // apart from visible ones.
            return PickService.Pick(200f, s.Plugin.Visibility);
        }

        [Fact]
        public void TheRevealKeepsWhatWasOnBeforeAndWhatWasTurnedOnDuringIt()
        {
            using (Session s = new Session())
            {
                VisibilityManager visibility = s.Plugin.Visibility;
                visibility.SetTerrain(true);
                visibility.SetCategory(Session.BuiltIn("rocks"), true);
                // Pressing the bound key starts the reveal; the terrain and rocks that were
                // checked beforehand are cleared, so the terrain shows again.
                s.Run("set Show/hide hotkeys/Reveal=F6", "press F6");
                Assert.False(visibility.AnyOptionChecked);
                Assert.False(Session.Hidden("Terrain"));

                visibility.SetWater(true);
                // Water is checked during the reveal, and the second press ends it.
                s.Run("press F6");

                Assert.False(visibility.IsRevealing);
                bool[] options = visibility.CaptureOptions();
                for (int i = 0; i < options.Length; i++)
                {
                    // The test expects exactly three options on: terrain and rocks from before the
                    // reveal, and water from during it.
                    bool on = i == 0 || i == 1 || i == VisibilityManager.WorldOptionCount + 2;
                    Assert.True(options[i] == on, "option " + i);
                }
                Assert.True(Session.Hidden("Terrain"));
                Assert.True(Session.Hidden("WaterSurface"));
            }
        }

        [Fact]
        public void TheRevealWithNothingCheckedChecksEverything()
        {
            using (Session s = new Session())
            {
                // With nothing checked, the reveal goes the other way and checks every option.
                s.Run("set Show/hide hotkeys/Reveal=F6", "press F6");

                Assert.All(s.Plugin.Visibility.CaptureOptions(), Assert.True);
                Assert.Contains("All options hidden", s.Output);
                Assert.True(Session.Hidden("Clouds"));
                Assert.True(Session.Hidden("grass_patch"));
                // Checking everything also hides the HUD root.
                Assert.False(Hud.instance.m_rootObject.activeSelf);
            }
        }

        [Fact]
        public void ThePickerTakesTheNearestVisibleHitElseTheNearestHidden()
        {
            using (Session s = new Session())
            {
                // Both objects lie on the same line from the viewer, with near at 5 and far at 10,
                // so aiming at far crosses near first.
                s.Run("spawn - near 0 1.6 5", "spawn - far 0 1.6 10");
                GameObject near = GameHost.Find("near");
                GameObject far = GameHost.Find("far");
                Assert.Same(near, Pick(s, "far").Root);

                // Once near is hidden, the ray reaches far, which is reported as not hidden.
                s.Plugin.Visibility.ToggleObject(near);
                PickResult behind = Pick(s, "far");
                Assert.Same(far, behind.Root);
                Assert.False(behind.Hidden);

                s.Plugin.Visibility.ToggleObject(far);
                // With both hidden there is no visible hit, so the picker falls back to the
                // nearest hidden one, near at 5.
                PickResult hidden = Pick(s, "far");
                Assert.Same(near, hidden.Root);
                Assert.True(hidden.Hidden);
            }
        }

        [Fact]
        public void ThePickerSeesThroughHiddenTerrainAndWaterAndThePlayer()
        {
            using (Session s = new Session())
            {
                // deep lies far below the ground and beyond lies past a stretch of water, so while
                // they are shown their rays stop at terrain and water.
                s.Run("spawn - deep 0 -120 0", "spawn - beyond 0 -2 60", "spawn - behind 0 -3 1");

                Assert.Equal(PickKind.Terrain, Pick(s, "deep").Kind);
                Assert.Equal(PickKind.Water, Pick(s, "beyond").Kind);
                // The ray to "behind" crosses the local player first.
                Assert.Equal("behind", Pick(s, "behind").Name);

                // Hiding terrain and water lets the same rays reach the objects behind them.
                s.Plugin.Visibility.SetTerrain(true);
                s.Plugin.Visibility.SetWater(true);
                Assert.Equal("deep", Pick(s, "deep").Name);
                Assert.Equal("beyond", Pick(s, "beyond").Name);
            }
        }

        [Fact]
        public void HiddenRenderersComeBackExactlyAsTheyWere()
        {
            using (Session s = new Session())
            {
                // Three renderers in different states: one disabled, one forced off, one left as
                // it was spawned.
                s.Run("spawn - off 0 0 10", "spawn - forced 2 0 10", "spawn - plain 4 0 10");
                Renderer off = GameHost.Find("off").GetComponent<Renderer>();
                Renderer forced = GameHost.Find("forced").GetComponent<Renderer>();
                Renderer plain = GameHost.Find("plain").GetComponent<Renderer>();
                off.enabled = false;
                forced.forceRenderingOff = true;

                foreach (string name in new[] { "off", "forced", "plain" })
                {
                    s.Plugin.Visibility.ToggleObject(GameHost.Find(name));
                }
                // The periodic pass hides them again without taking their hidden state as theirs.
                s.Run("wait 3");
                // While hidden, a renderer has both enabled cleared and forceRenderingOff set.
                Assert.False(plain.enabled);
                Assert.True(plain.forceRenderingOff);

                // Each renderer gets back its own pair of values from before hiding, not a
                // default.
                s.Plugin.Visibility.RestoreAll();

                Assert.False(off.enabled);
                Assert.False(off.forceRenderingOff);
                Assert.True(forced.enabled);
                Assert.True(forced.forceRenderingOff);
                Assert.True(plain.enabled);
                Assert.False(plain.forceRenderingOff);
            }
        }

        [Fact]
        public void TheCreaturePlatesGetTheirValuesBack()
        {
            using (Session s = new Session())
            {
                VisibilityManager visibility = s.Plugin.Visibility;
                // A CanvasGroup on the creature plate root, set to a value other than full, shows
                // whether the exact alpha is restored.
                CanvasGroup plates = EnemyHud.instance.m_hudRoot.AddComponent<CanvasGroup>();
                plates.alpha = 0.6f;

                visibility.SetHud(true);
                // HUD hiding is checked only after a wait, while the category change below takes
                // effect at once.
                s.Run("wait 0.5");
                Assert.Equal(0f, plates.alpha);
                Assert.False(plates.blocksRaycasts);
                visibility.SetHud(false);
                s.Run("wait 0.5");
                Assert.Equal(0.6f, plates.alpha);
                Assert.True(plates.blocksRaycasts);

                // These values are set while the plates are shown, so they are what the next hide
                // must keep.
                plates.alpha = 0.8f;
                plates.blocksRaycasts = false;
                visibility.SetCategory(Session.BuiltIn(Categories.CreaturesKey), true);
                Assert.Equal(0f, plates.alpha);
                // Either of the two keeps them hidden.
                visibility.SetHud(true);
                s.Run("wait 0.5");
                visibility.SetHud(false);
                s.Run("wait 0.5");
                Assert.Equal(0f, plates.alpha);
                // Only clearing both the HUD and the creatures option shows the plates again, with
                // the values captured when this hide began.
                visibility.SetCategory(Session.BuiltIn(Categories.CreaturesKey), false);
                Assert.Equal(0.8f, plates.alpha);
                Assert.False(plates.blocksRaycasts);
            }
        }

        [Fact]
        public void TheFogGetsItsValueBack()
        {
            using (Session s = new Session())
            {
                VisibilityManager visibility = s.Plugin.Visibility;
                RenderSettings.fog = false;
                // Fog was already off, so hiding and then showing the mist must leave it off.
                visibility.SetMist(true);
                visibility.SetMist(false);
                Assert.False(RenderSettings.fog);

                RenderSettings.fog = true;
                visibility.SetMist(true);
                // The periodic pass must not turn the fog back on while the mist is hidden.
                s.Run("wait 3");
                Assert.False(RenderSettings.fog);
                visibility.SetMist(false);
                Assert.True(RenderSettings.fog);
            }
        }
    }
}
