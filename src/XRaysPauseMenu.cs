using UnityEngine;
using UnityEngine.UI;

namespace XRays
{
    // Whenever the menu rebuilds its navigation, the entry is linked in again.
    [HarmonyLib.HarmonyPatch(typeof(Menu), "UpdateNavigation")]
    internal static class Patch_MenuNavigation
    {
        /// <summary>
        /// The menu's rebuild can reset Settings' down link, so the entry is linked in again after
        /// every rebuild. WireNavigation does nothing when the link is still in place.
        /// </summary>
        private static void Postfix()
        {
            PauseMenuEntry.WireNavigation();
        }
    }

    // Every Show() is the moment an XRays entry can be added or removed.
    [HarmonyLib.HarmonyPatch(typeof(Menu), "Show")]
    internal static class Patch_MenuShow
    {
        private static void Postfix(Menu __instance)
        {
            // Any open of the menu ends the grace that OnClicked begins.
            XRays.Instance?.EndMenuCloseGrace();
            PauseMenuEntry.Add(__instance);
        }
    }

    // XRays' row in the pause/start menu, a clone of Settings'.
    //
    // The row is copied through Object.Instantiate from Settings' own button, so it has
    // the same components, look, hover and sound. It goes into the same column right
    // below Settings, gets its own label and click handler, and is linked into the
    // navigation between Settings and the row that was below it.
    //
    // A faulty copy is destroyed again rather than left in the menu.
    internal static class PauseMenuEntry
    {
        private const string EntryLabel = "XRays";
        private const string EntryName = "XRaysEntry";
        private static Button entryButton;
        private static Menu pauseMenu;

        // The row that was below Settings in navigation before the entry was linked in,
        // so the chain can be put back how it was.
        private static Selectable belowSettings;
        private static bool failed;

        // Called on every open of the menu. Adds the row when it is enabled and absent,
        // and removes it when it is disabled.
        internal static void Add(Menu menu)
        {
            try
            {
                // The menu is stored before the Enable check, so that Forget and OnSettingChanged
                // can still reach it while the entry is off.
                pauseMenu = menu;

                XRays plugin = XRays.Instance;

                if (plugin == null) return;

                if (!plugin.Enable.Value)
                {
                    Forget("Enable is off");
                    return;
                }

                // The entry is built once and reused on every later open. A failed Build returns
                // null, so it is tried again on the next open, but only the first failure is
                // logged.
                if (entryButton == null) entryButton = Build(menu);

                if (entryButton != null) WireNavigation();
            }
            catch (System.Exception e)
            {
                if (!failed)
                {
                    failed = true; // logged once, not on every open

                    XRays.Instance?.Log.LogError("Pause menu entry: " + e);
                }
            }
        }

        // Applies a changed setting to the last known menu.
        internal static void OnSettingChanged()
        {
            Menu menu = pauseMenu;

            if (menu != null) Add(menu);
        }

        // Links the entry between Settings and the row that was below Settings, unless it
        // is linked already.
        internal static void WireNavigation()
        {
            Button entry = entryButton;

            if (entry == null) return;

            Button settings = SettingsButton();

            // If this ran while already linked, the entry itself would be recorded as
            // belowSettings and then linked down to itself.
            if (settings == null || settings.navigation.selectOnDown == entry) return;

            belowSettings = settings.navigation.selectOnDown;

            Navigation entryNav = entry.navigation;
            // Unity follows selectOnUp and selectOnDown only in Explicit mode, and the copied mode
            // may be a different one.
            entryNav.mode = Navigation.Mode.Explicit;
            entryNav.selectOnUp = settings;
            entryNav.selectOnDown = belowSettings;
            // Navigation is a struct, so a copy is changed and then assigned back. Changing the
            // property's fields in place would have no effect.
            entry.navigation = entryNav;

            Navigation settingsNav = settings.navigation;
            settingsNav.selectOnDown = entry;
            settings.navigation = settingsNav;

            if (belowSettings != null)
            {
                Navigation belowNav = belowSettings.navigation;
                belowNav.selectOnUp = entry;
                belowSettings.navigation = belowNav;
            }
        }

        // Closes the menu and opens the settings panel.
        private static void OnClicked()
        {
            XRays plugin = XRays.Instance;

            if (plugin == null || !plugin.Enable.Value || plugin.Panel == null) return;

            plugin.BeginMenuCloseGrace();

            if (pauseMenu != null) pauseMenu.Hide();

            plugin.Panel.Open();
        }

        private static Button Build(Menu menu)
        {
            Button settings = menu.m_settingsButton;
            Transform column = settings != null ? settings.transform.parent : null;

            if (settings == null || column == null) return Fail("Menu carries no Settings button to take the shape of.");

            GameObject copy = Object.Instantiate(settings.gameObject, column);

            copy.name = EntryName;
            // The copy takes its active state from Settings' object, and it is shown either way.
            copy.SetActive(true);

            Button button = copy.GetComponent<Button>();

            if (button == null)
            {
                Object.Destroy(copy);

                return Fail("The button taken as a shape carries no Button.");
            }

            // A fresh event drops the click listeners copied from Settings.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(OnClicked);
            // The copy takes its interactable flag from Settings, so it is forced on here.
            button.interactable = true;

            SetLabel(copy);

            // Right below Settings in the column's child order.
            copy.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);

            XRays.Instance?.Log.LogInfo("Pause menu: entry added (" + EntryLabel + ").");

            return button;
        }

        // Takes the row back out of the menu.
        private static void Forget(string why)
        {
            Button entry = entryButton;
            // The field is cleared first, so a repeated call returns at once and an exception
            // further down leaves no stale reference.
            entryButton = null;

            if (entry == null) return;

            Button settings = SettingsButton();

            // Settings' link is restored only while it still points at the entry. A link the menu
            // has set since then is left alone.
            if (settings != null && settings.navigation.selectOnDown == entry)
            {
                Navigation settingsNav = settings.navigation;
                settingsNav.selectOnDown = belowSettings;
                settings.navigation = settingsNav;
            }

            // Likewise the up link of the row below, back to Settings.
            if (belowSettings != null && belowSettings.navigation.selectOnUp == entry)
            {
                Navigation belowNav = belowSettings.navigation;
                belowNav.selectOnUp = settings;
                belowSettings.navigation = belowNav;
            }

            // Destroy takes effect only later in the frame, so the entry's own links are cleared
            // now.
            Navigation entryNav = entry.navigation;
            entryNav.selectOnUp = null;
            entryNav.selectOnDown = null;
            entry.navigation = entryNav;

            XRays.Instance?.Log.LogInfo("Pause menu: entry removed (" + why + ").");
            Object.Destroy(entry.gameObject);

            belowSettings = null;
        }

        // The plugin is unloaded: the row is taken back out, so no pause menu is left
        // carrying a button that nothing handles any more.
        internal static void Cleanup()
        {
            try
            {
                Forget("plugin unloaded");
            }
            catch (System.Exception e)
            {
                XRays.Instance?.Log.LogError("Pause menu cleanup: " + e);
            }
        }

        private static Button SettingsButton()
        {
            return pauseMenu != null ? pauseMenu.m_settingsButton : null;
        }

        // Writes the caption into whichever text component the copy carries,
        // TextMeshPro or legacy.
        private static void SetLabel(GameObject entry)
        {
            TMPro.TMP_Text label = entry.GetComponentInChildren<TMPro.TMP_Text>(includeInactive: true);

            if (label != null && !string.Equals(label.text, EntryLabel, System.StringComparison.Ordinal)) label.text = EntryLabel;

            Text legacy = entry.GetComponentInChildren<Text>(includeInactive: true);

            if (legacy != null && !string.Equals(legacy.text, EntryLabel, System.StringComparison.Ordinal)) legacy.text = EntryLabel;
        }

        private static Button Fail(string reason)
        {
            // The flag is shared with Add's error path, so whichever fails first silences the
            // other.
            if (!failed)
            {
                failed = true; // once, like the errors above

                XRays.Instance?.Log.LogWarning("Pause menu: no XRays entry - " + reason);
            }

            return null;
        }
    }
}
