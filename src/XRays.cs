/*
 * This is the plugin entry point: it binds all configuration, builds the visibility manager and
 * the panel, applies the Harmony patches and then drives everything from Unity's per-frame Update.
 * Awake binds the settings with save-on-set suspended, carrying values over from older section and
 * key locations, then loads the name rules file and creates VisibilityManager and a Panel that
 * receives this plugin. Each frame, Update first applies any change of the Enable switch, then
 * ticks the visibility manager and name rules, handles the panel keys and the pause menu, and
 * reads the toggle hotkeys only when nothing else holds input. Saved setups travel as
 * comma-separated option names, mapped by index onto the option array.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace XRays
{
    /// <summary>
    /// The Jotunn dependency makes BepInEx load this plugin after Jotunn, whose GUIManager event is
    /// subscribed in Awake.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class XRays : BaseUnityPlugin
    {
        public const string PluginGUID = "solrorio.XRays";
        public const string PluginName = "XRays";
        public const string PluginVersion = "0.1.0";

        /// <summary>
        /// Set at the start of Awake and cleared at the end of OnDestroy, so it is null outside
        /// that window.
        /// </summary>
        internal static XRays Instance;

        internal BepInEx.Logging.ManualLogSource Log => Logger;
        internal VisibilityManager Visibility { get; private set; }
        internal Panel Panel { get; private set; }

        internal ConfigEntry<KeyboardShortcut> KeyPanel;
        internal ConfigEntry<KeyboardShortcut> KeyClose;
        internal ConfigEntry<KeyboardShortcut> KeyTerrain;
        internal ConfigEntry<KeyboardShortcut> KeyWater;
        internal ConfigEntry<KeyboardShortcut> KeyClouds;
        internal ConfigEntry<KeyboardShortcut> KeyMist;
        internal ConfigEntry<KeyboardShortcut> KeyPlayer;
        internal ConfigEntry<KeyboardShortcut> KeyHud;
        internal ConfigEntry<KeyboardShortcut> KeyPick;
        internal ConfigEntry<KeyboardShortcut> KeyPickCategory;
        internal ConfigEntry<KeyboardShortcut> KeyReveal;
        internal ConfigEntry<float> PickDistance;
        internal ConfigEntry<float> PanelHeight;
        internal ConfigEntry<bool> ShowTooltips;
        internal ConfigEntry<float> UpdateInterval;
        internal ConfigEntry<float> NameScanInterval;
        internal ConfigEntry<bool> LogCursorInfo;
        internal ConfigEntry<bool> LogReconcileTiming;
        internal ConfigEntry<string> SavedSetup;
        internal ConfigEntry<string> NameRulesFileName;
        internal ConfigEntry<bool> Enable;

        /// <summary>
        /// Serialized names of the world options, indexed like the first
        /// VisibilityManager.WorldOptionCount slots of the option array. Their order must match
        /// that array, or saved setups restore the wrong options. An index past this array has no
        /// name and is dropped when saving.
        /// </summary>
        private static readonly string[] WorldOptionNames =
        {
            "terrain", "water", "clouds", "mist", "player", "hud"
        };

        /// <summary>
        /// Minimum seconds between two checks of the cursor text for logging, so text that changes
        /// every frame is logged at most once per 0.4 s.
        /// </summary>
        private const float CursorLogInterval = 0.4f;

        /// <summary>
        /// Current section names come first. The Former ones are read only to carry old values over
        /// and are then removed from the config.
        /// </summary>
        private const string GeneralHotkeysSection = "General hotkeys";
        private const string FormerGeneralSection = "General";
        private const string HotkeySection = "Show/hide hotkeys";
        private const string FormerHotkeySection = "Hotkeys";

        /// <summary>
        /// While positive, any pause menu that appears is hidden again. It is set whenever the
        /// panel closes from Update, so a menu opened by the same key press does not stay.
        /// </summary>
        private float menuSuppressTimer;
        /// <summary>
        /// While positive, a visible pause menu does not close the open panel. BeginMenuCloseGrace
        /// sets it, EndMenuCloseGrace zeroes it, and Update counts it down every frame.
        /// </summary>
        private float menuCloseGraceTimer;
        private float cursorLogTimer;
        private string lastCursorLog;
        /// <summary>
        /// The last applied state of Enable. Update compares it with the config value to notice a
        /// change made at runtime.
        /// </summary>
        private bool modEnabled;
        /// <summary>
        /// The option array captured when the mod is switched off, reapplied and cleared when it is
        /// switched back on. It stays null when the mod starts disabled, so nothing is reapplied
        /// then.
        /// </summary>
        private bool[] disabledSetup;
        private const float MenuSuppressDuration = 0.25f;
        private const float MenuCloseGraceDuration = 1.5f;

        private void Awake()
        {
            Instance = this;

            // Save-on-set is suspended so the many Bind, Remove and migration writes below end in
            // a single Config.Save instead of one file write per change.
            bool saveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;

            // Each ConfigDefinition after the description is an old location. The first
            // non-default value found there is carried into the new key, but only if that key
            // still holds its default.
            KeyPanel = BindShortcut(GeneralHotkeysSection, "Open/close control panel",
                new KeyboardShortcut(KeyCode.F8),
                "Open / close the XRays control panel. Click it here and press a key combination to record a new one.",
                new ConfigDefinition(GeneralHotkeysSection, "Show/hide panel"),
                new ConfigDefinition(FormerGeneralSection, "Show/hide panel"),
                new ConfigDefinition(FormerHotkeySection, "Panel"));
            KeyClose = BindShortcut(GeneralHotkeysSection, "Close control panel",
                new KeyboardShortcut(KeyCode.Escape),
                "Close the XRays panel (Escape by default). Click it here and press a key combination to record a new one.",
                new ConfigDefinition(GeneralHotkeysSection, "Close GUI"),
                new ConfigDefinition(HotkeySection, "Close"),
                new ConfigDefinition(FormerHotkeySection, "Close"));

            // The show/hide hotkeys default to KeyboardShortcut.Empty, so they stay unbound until
            // the user records a key.
            KeyTerrain = BindHotkey("Terrain", KeyboardShortcut.Empty,
                "Hide / show the terrain in order to see through it.");
            KeyWater = BindHotkey("Water", KeyboardShortcut.Empty,
                "Hide / show the water surface.");
            KeyClouds = BindHotkey("Clouds", KeyboardShortcut.Empty,
                "Hide / show the clouds in the sky (planes, horizon cylinder, particle clouds).");
            KeyMist = BindHotkey("Mist", KeyboardShortcut.Empty,
                "Hide / show the mist and the fog (ground mist, weather fog, distant fog planes, ocean mist, Mistlands mist) and the distance fog of the game. The game itself already takes F1, F2, F3, F9 and F11, and F5 opens its console: record a key it does not use.");
            KeyPlayer = BindHotkey("Player", KeyboardShortcut.Empty,
                "Hide / show your own character (body, armor and held item). The other players belong to the Creatures category.");
            KeyHud = BindHotkey("HUD", KeyboardShortcut.Empty,
                "Hide / show the HUD (bars, hot bar, mini map, crosshair, hints). The game's own Ctrl+F3 toggle does the same thing.");
            KeyPick = BindHotkey("Pick", KeyboardShortcut.Empty,
                "Hide / show the object under the cursor. Pressing it with the Pick category combination acts on the whole category.");
            KeyReveal = BindHotkey("Reveal", KeyboardShortcut.Empty,
                "Show every checked option at once, then bring that setup back on the next press. With nothing checked it checks them all.");

            // Older configs stored only the modifier of the category combination. It is bound once
            // with the current default, so an absent entry reads as LeftControl, and the entry is
            // then removed.
            const KeyCode DefaultModifier = KeyCode.LeftControl;
            var defaultPickCategory = new KeyboardShortcut(KeyCode.F9, DefaultModifier);
            KeyCode legacyModifier = Config
                .Bind(FormerHotkeySection, "Category modifier", DefaultModifier,
                    "Old name of General hotkeys -> Pick category, read one moment to carry its key over.")
                .Value;
            Config.Remove(new ConfigDefinition(FormerHotkeySection, "Category modifier"));
            KeyPickCategory = BindShortcut(GeneralHotkeysSection, "Pick category", defaultPickCategory,
                "Hide / show the whole category of the object under the cursor: Pick pressed with that combination. Click it here and press a key combination to record a new one.",
                new ConfigDefinition(FormerGeneralSection, "Pick category"),
                new ConfigDefinition(HotkeySection, "Pick category"),
                new ConfigDefinition(FormerHotkeySection, "Pick category"));
            // The legacy modifier wins only when it differs from LeftControl and the new entry is
            // still at its default. Example: an old LeftAlt with an untouched entry gives Alt+F9,
            // and an old None gives an unbound shortcut.
            if (legacyModifier != DefaultModifier &&
                KeyPickCategory.Value.Equals(defaultPickCategory))
            {
                KeyPickCategory.Value = legacyModifier == KeyCode.None
                    ? KeyboardShortcut.Empty
                    : new KeyboardShortcut(KeyCode.F9, legacyModifier);
            }

            // Passed as the maximum distance to PickService.Pick on every pick.
            PickDistance = Config.Bind("Selection", "Max distance", 100f,
                "Maximum picking distance under the cursor (in meters).");
            // BepInEx's AcceptableValueRange keeps the value between 360 and 1200, including
            // values edited by hand in the file.
            PanelHeight = Config.Bind("Display", "Panel height", 750f,
                new ConfigDescription(
                    "Vertical size of the control panel in pixels. The rows scroll under the title when they do not fit in it.",
                    new AcceptableValueRange<float>(360f, 1200f)));
            ShowTooltips = Config.Bind("Display", "Show tooltips", true,
                "Show the little box describing a row of the panel while the pointer rests on it: it appears after a short delay and follows the pointer. Turning this off takes every box away.");
            // Copied into VisibilityManager.UpdateInterval every frame in Update, so a change
            // applies without a restart.
            UpdateInterval = Config.Bind("Refresh", "Update interval", VisibilityManager.DefaultUpdateInterval,
                new ConfigDescription(
                    "Seconds between two passes recomputing everything that must stay hidden (the periodic sweep of the scene). A longer wait costs less CPU, and objects appearing later (a spawn, a new construction) are picked up later. The renderers below a hidden root are collected again once every ten passes.",
                    new AcceptableValueRange<float>(0.1f, 60f)));
            NameScanInterval = Config.Bind("Refresh", "Name scan interval", Categories.DefaultNameScanInterval,
                new ConfigDescription(
                    "Seconds the result of an object-name scan is kept before the scene is swept again for the name rules. A longer wait costs less CPU, and the objects a name rule catches later are picked up at the next scan.",
                    new AcceptableValueRange<float>(0.1f, 60f)));
            LogCursorInfo = Config.Bind("Logging", "Log cursor info", false,
                "Write the \"Under the cursor\" info (the exact text shown in the panel) to the BepInEx log while the panel is open, whenever it changes.");
            LogReconcileTiming = Config.Bind("Logging", "Log reconcile timing", false,
                "Write the time spent in each phase of the periodic hiding pass to the BepInEx log: one line per second while options are hidden, with the average, the smallest and the biggest value of the passes covered. Nothing is written while this is off.");
            SavedSetup = Config.Bind("Setup", "Saved setup", "",
                "The options written with the \"Save setup\" button of the panel, written as their names (terrain, water, clouds, mist, player, hud and the category keys, comma separated), brought back with the \"Restore setup\" button and never applied at startup: edited by hand only to force a setup.");
            NameRulesFileName = Config.Bind("Files", "Name rules file", NameRulesFile.DefaultFileName,
                "Name of the YAML file holding the name rules of the categories. The mod looks for it in BepInEx\\plugins, beside its own assembly and in BepInEx\\scripts, and copies it into BepInEx\\config when it is missing there or written for another version of the mod: the copy of BepInEx\\config is the file read, and read again every time it changes while the game runs.");
            // The switch itself is polled in Update through modEnabled. This SettingChanged
            // handler only notifies PauseMenuEntry.
            Enable = Config.Bind(FormerGeneralSection, "Enable", true,
                "Unchecked, the mod stops completely: everything hidden is shown again, the panel closes, and the hotkeys and the periodic work do nothing until it is checked again. Checked back, the panel options come back as they were (the objects picked one by one and the categories taken by name are forgotten); started switched off, the mod simply starts with everything shown.");

            // Restores the caller's save-on-set choice and writes the migrated file once.
            Config.SaveOnConfigSet = saveOnSet;
            Config.Save();

            NameRulesFile.Load();

            Visibility = new VisibilityManager();
            Panel = new Panel(this, Visibility);
            // modEnabled starts equal to Enable, so a mod started disabled never calls
            // SetModEnabled at startup. Nothing is captured, and Update just returns each frame.
            modEnabled = Enable.Value;

            // PatchAll applies every Harmony patch class in this assembly, and OnDestroy removes
            // them again with UnpatchSelf.
            harmony = new Harmony(PluginGUID);
            harmony.PatchAll();

            Enable.SettingChanged += (sender, args) => PauseMenuEntry.OnSettingChanged();

            // Panel.Invalidate runs on every OnCustomGUIAvailable event until OnDestroy
            // unsubscribes.
            GUIManager.OnCustomGUIAvailable += OnCustomGuiAvailable;

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private Harmony harmony;

        /// <summary>
        /// Reads each former location once, binding then removing it so it leaves the file, and
        /// keeps the first value that differs from the default. It then binds the new entry and
        /// copies that value in only if the entry is still at its default. Example: an old
        /// Hotkeys/Panel of F7 with a fresh new key gives F7, while an F6 already set in the new
        /// place stays F6.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> BindShortcut(string section, string key, KeyboardShortcut defaultValue, string description, params ConfigDefinition[] formerLocations)
        {
            KeyboardShortcut formerValue = defaultValue;
            foreach (ConfigDefinition former in formerLocations)
            {
                KeyboardShortcut value = Config.Bind(former.Section, former.Key, defaultValue,
                        $"Old location of {section} -> {key}, read one moment to carry its value over.").Value;
                Config.Remove(former);
                // Only the first non-default former value is kept. Later locations are still bound
                // and removed, so every old key is cleaned out.
                if (formerValue.Equals(defaultValue) && !value.Equals(defaultValue))
                {
                    formerValue = value;
                }
            }

            ConfigEntry<KeyboardShortcut> entry = Config.Bind(section, key, defaultValue, description);
            if (!formerValue.Equals(defaultValue) && entry.Value.Equals(defaultValue))
            {
                entry.Value = formerValue;
            }
            return entry;
        }

        /// <summary>
        /// Binds in the show/hide section, with the same key under the former Hotkeys section as
        /// its only old location.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> BindHotkey(string key, KeyboardShortcut defaultValue, string description)
        {
            return BindShortcut(HotkeySection, key, defaultValue, description,
                new ConfigDefinition(FormerHotkeySection, key));
        }

        /// <summary>
        /// Teardown order: GUI event, pause menu entry, patches, open panel, then RestoreAll, so
        /// nothing stays hidden once the plugin is gone.
        /// </summary>
        private void OnDestroy()
        {
            GUIManager.OnCustomGUIAvailable -= OnCustomGuiAvailable;
            PauseMenuEntry.Cleanup();
            if (harmony != null)
            {
                harmony.UnpatchSelf();
                harmony = null;
            }

            if (Panel != null && Panel.IsOpen)
            {
                Panel.Close();
            }

            if (Visibility != null)
            {
                Visibility.RestoreAll();
            }

            Instance = null;
        }

        private void Update()
        {
            float deltaTime = Time.deltaTime;

            // A changed Enable is applied before the early return, so switching back on still
            // takes effect while the rest of Update is skipped.
            if (Enable.Value != modEnabled)
            {
                SetModEnabled(Enable.Value);
            }
            if (!modEnabled)
            {
                return;
            }

            // Pushed each frame, so the logging option takes effect as soon as it changes.
            ReconcileTiming.Enabled = LogReconcileTiming.Value;

            if (Visibility != null)
            {
                Visibility.UpdateInterval = UpdateInterval.Value;
                Visibility.Tick(deltaTime);
            }
            NameRulesFile.Tick(deltaTime);

            // blocked stops every hotkey. grabsInput also covers an open panel, so the world
            // toggles wait while the panel is open, while the panel and close keys only honour
            // blocked.
            bool blocked = Blocked();
            bool grabsInput = blocked || (Panel != null && Panel.IsOpen);

            if (Hotkey(KeyPanel, blocked))
            {
                Panel.Toggle();
            }

            if (Panel != null && Panel.IsOpen)
            {
                // A pause menu over the open panel closes both unless the grace timer is running.
                // The suppress timer then keeps the menu hidden for MenuSuppressDuration.
                if (PauseMenuVisible())
                {
                    if (menuCloseGraceTimer <= 0f)
                    {
                        Logger.LogInfo("XRays: pause menu over the open panel - closing both.");
                        Panel.Close();
                        Menu.instance.Hide();
                        menuSuppressTimer = MenuSuppressDuration;
                    }
                }
                else if (Hotkey(KeyClose, blocked))
                {
                    // Closing with the key also starts the suppress window, so a pause menu opened
                    // by the same press is hidden again.
                    Panel.Close();
                    menuSuppressTimer = MenuSuppressDuration;
                }
            }

            // The timer is decremented before the check, so menus keep being hidden until about
            // 0.25 s of frame time has passed since the close.
            if (menuSuppressTimer > 0f)
            {
                menuSuppressTimer -= deltaTime;
                if (PauseMenuVisible())
                {
                    Menu.instance.Hide();
                }
            }
            // The grace timer runs down every frame, whether or not the panel is open.
            if (menuCloseGraceTimer > 0f)
            {
                menuCloseGraceTimer -= deltaTime;
            }

            if (Panel != null)
            {
                Panel.Tick(deltaTime);
            }

            // grabsInput was computed before the panel key was handled, so on the frame the panel
            // opens the world hotkeys are still read.
            if (Panel != null && !grabsInput)
            {
                if (Hotkey(KeyTerrain, grabsInput))
                {
                    ToggleTerrain();
                }
                if (Hotkey(KeyWater, grabsInput))
                {
                    ToggleWater();
                }
                if (Hotkey(KeyClouds, grabsInput))
                {
                    ToggleClouds();
                }
                if (Hotkey(KeyMist, grabsInput))
                {
                    ToggleMist();
                }
                if (Hotkey(KeyPlayer, grabsInput))
                {
                    TogglePlayer();
                }
                if (Hotkey(KeyHud, grabsInput))
                {
                    ToggleHud();
                }
                if (Hotkey(KeyReveal, grabsInput))
                {
                    ToggleReveal();
                }
                // The category combination is tested first and the single pick only when it is not
                // down, so a press matching both acts on the category alone. Example: with Ctrl+F9
                // for the category and F9 for Pick, Ctrl+F9 toggles the category only.
                if (Hotkey(KeyPickCategory, grabsInput))
                {
                    ToggleCategoryUnderCursor();
                }
                else if (Hotkey(KeyPick, grabsInput))
                {
                    ToggleObjectUnderCursor();
                }
            }

            // Cursor logging runs only while the mod is on, since the disabled path returned
            // earlier.
            if (Visibility != null)
            {
                TickCursorLog(deltaTime);
            }
        }

        /// <summary>
        /// Switching off captures the option array before RestoreAll shows everything, so switching
        /// back on can reapply it. Switching on without a capture, as after a disabled start, only
        /// notifies.
        /// </summary>
        private void SetModEnabled(bool enabled)
        {
            if (enabled)
            {
                if (disabledSetup != null)
                {
                    Visibility.ApplyOptions(disabledSetup);
                    disabledSetup = null;
                }
                Notify("XRays enabled");
            }
            else
            {
                disabledSetup = Visibility.CaptureOptions();
                if (Panel != null && Panel.IsOpen)
                {
                    Panel.Close();
                }
                Visibility.RestoreAll();
                // Forced off here because Update, which normally sets it from the config, stops
                // before that line while the mod is off. The zero-length tick follows the change.
                ReconcileTiming.Enabled = false;
                ReconcileTiming.Tick(0f);
                Notify("XRays disabled");
            }
            modEnabled = enabled;
        }

        /// <summary>
        /// Each world toggle reads the hidden state back after toggling, so the notice reports the
        /// resulting state rather than the previous one.
        /// </summary>
        internal void ToggleTerrain()
        {
            Visibility.ToggleTerrain();
            Notify(Visibility.TerrainHidden ? "Terrain hidden" : "Terrain shown");
        }

        internal void ToggleWater()
        {
            Visibility.ToggleWater();
            Notify(Visibility.WaterHidden ? "Water hidden" : "Water shown");
        }

        internal void ToggleClouds()
        {
            Visibility.ToggleClouds();
            Notify(Visibility.CloudsHidden ? "Clouds hidden" : "Clouds shown");
        }

        internal void ToggleMist()
        {
            Visibility.ToggleMist();
            Notify(Visibility.MistHidden ? "Mist hidden" : "Mist shown");
        }

        internal void TogglePlayer()
        {
            Visibility.TogglePlayer();
            Notify(Visibility.PlayerHidden ? "Player hidden" : "Player shown");
        }

        internal void ToggleHud()
        {
            Visibility.ToggleHud();
            Notify(Visibility.HudHidden ? "HUD hidden" : "HUD shown");
        }

        /// <summary>
        /// Both flags are read before ToggleChecked changes them, so the notice describes the
        /// transition. Leaving reveal reports a restore; otherwise the message depends on whether
        /// any option was checked beforehand.
        /// </summary>
        internal void ToggleReveal()
        {
            bool wasRevealing = Visibility.IsRevealing;
            bool anyChecked = Visibility.AnyOptionChecked;
            Visibility.ToggleChecked();
            if (wasRevealing)
            {
                Notify("Options restored");
            }
            else
            {
                Notify(anyChecked ? "All options shown" : "All options hidden");
            }
        }

        /// <summary>
        /// Terrain and water hits fall back to the world toggles. Other hits need a Root, and the
        /// notice uses the state that ToggleObject returns.
        /// </summary>
        internal void ToggleObjectUnderCursor()
        {
            PickResult result = Pick();
            if (result == null)
            {
                Notify("Nothing under the cursor");
                return;
            }

            if (result.Kind == PickKind.Terrain)
            {
                ToggleTerrain();
                return;
            }
            if (result.Kind == PickKind.Water)
            {
                ToggleWater();
                return;
            }

            if (result.Root == null)
            {
                Notify("Nothing to hide on this object");
                return;
            }

            bool hidden = Visibility.ToggleObject(result.Root);
            Notify($"{result.Name}: {(hidden ? "hidden" : "shown")}");
        }

        /// <summary>
        /// Terrain and water again fall back to the world toggles. A category's direction comes
        /// from its current state, so a shown category is hidden and a hidden one shown, and the
        /// count in the notice is whatever SetCategory returns.
        /// </summary>
        internal void ToggleCategoryUnderCursor()
        {
            PickResult result = Pick();
            if (result == null)
            {
                Notify("Nothing under the cursor");
                return;
            }

            if (result.Kind == PickKind.Terrain)
            {
                ToggleTerrain();
                return;
            }
            if (result.Kind == PickKind.Water)
            {
                ToggleWater();
                return;
            }

            if (result.Category == null)
            {
                Notify($"Unknown category for {result.Name}");
                return;
            }

            bool hide = !Visibility.IsCategoryHidden(result.Category.Key);
            int count = Visibility.SetCategory(result.Category, hide);
            Notify($"{result.Category.Label}: {(hide ? "hidden" : "shown")} ({count})");
        }

        /// <summary>
        /// Logs the stored value as well, so the setup text can be copied from the BepInEx log.
        /// </summary>
        internal void SaveSetup()
        {
            StoreRememberedSetup();
            Logger.LogInfo("Setup saved: " + SavedSetup.Value);
            Notify("Setup saved");
        }

        /// <summary>
        /// Restoring replaces every option, both world options and built-in categories, with the
        /// saved list. Options not named in it become unchecked.
        /// </summary>
        internal void RestoreSetup()
        {
            if (string.IsNullOrEmpty(SavedSetup.Value))
            {
                Notify("No setup saved yet");
                return;
            }

            Visibility.ApplyOptions(DeserializeSetup(SavedSetup.Value));
            Logger.LogInfo("Setup restored: " + SavedSetup.Value);
            Notify("Setup restored");
        }

        /// <summary>
        /// Writes only when the serialized text differs, compared ordinally so case counts.
        /// </summary>
        private void StoreRememberedSetup()
        {
            string serialized = SerializeSetup();
            if (!string.Equals(serialized, SavedSetup.Value, StringComparison.Ordinal))
            {
                SavedSetup.Value = serialized;
            }
        }

        /// <summary>
        /// Lists the names of checked options in array order, skipping indices without a name.
        /// Example: terrain and mist checked alone gives "terrain,mist".
        /// </summary>
        private string SerializeSetup()
        {
            bool[] options = Visibility.CaptureOptions();
            var names = new System.Collections.Generic.List<string>(options.Length);
            for (int i = 0; i < options.Length; i++)
            {
                if (!options[i])
                {
                    continue;
                }

                string name = OptionNameAt(i);
                if (name != null)
                {
                    names.Add(name);
                }
            }
            return string.Join(",", names.ToArray());
        }

        /// <summary>
        /// Names are trimmed and matched case-insensitively, and blanks and unknown names are
        /// ignored. Every slot not named stays false. Example: " Water ,HUD,,foo" checks water and
        /// hud only. The array length comes from the current counts, so matching is by name, not by
        /// saved position.
        /// </summary>
        private bool[] DeserializeSetup(string value)
        {
            var checkedNames = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(value))
            {
                foreach (string part in value.Split(','))
                {
                    string name = part.Trim();
                    if (name.Length > 0)
                    {
                        checkedNames.Add(name);
                    }
                }
            }

            var options = new bool[VisibilityManager.WorldOptionCount + Categories.BuiltIn.Length];
            for (int i = 0; i < options.Length; i++)
            {
                string name = OptionNameAt(i);
                options[i] = name != null && checkedNames.Contains(name);
            }
            return options;
        }

        /// <summary>
        /// World indices come first, then the built-in categories by their Key. An index past
        /// either list yields null, which callers skip. Example: if WorldOptionCount is 6, index 7
        /// maps to Categories.BuiltIn[1].Key.
        /// </summary>
        private string OptionNameAt(int index)
        {
            if (index < VisibilityManager.WorldOptionCount)
            {
                return index < WorldOptionNames.Length ? WorldOptionNames[index] : null;
            }

            int categoryIndex = index - VisibilityManager.WorldOptionCount;
            return categoryIndex < Categories.BuiltIn.Length ? Categories.BuiltIn[categoryIndex].Key : null;
        }

        private PickResult Pick()
        {
            return PickService.Pick(PickDistance.Value, Visibility);
        }

        /// <summary>
        /// Logs only while logging is on and the panel is visible with cursor text. Otherwise the
        /// timer and the last text reset, so reopening the panel logs the current text again.
        /// Newlines become "  |  " to keep each entry on one log line.
        /// </summary>
        private void TickCursorLog(float deltaTime)
        {
            string text = Panel != null && Panel.IsVisible ? Panel.CursorText : null;
            if (LogCursorInfo == null || !LogCursorInfo.Value || text == null)
            {
                lastCursorLog = null;
                cursorLogTimer = 0f;
                return;
            }

            cursorLogTimer += deltaTime;
            if (cursorLogTimer < CursorLogInterval)
            {
                return;
            }
            cursorLogTimer = 0f;

            // Equal text is skipped, so an unchanged cursor writes nothing even after the
            // interval.
            if (text == lastCursorLog)
            {
                return;
            }
            lastCursorLog = text;
            Logger.LogInfo(text.Replace("\n", "  |  "));
        }

        /// <summary>
        /// Null-safe, and it short-circuits on blocked, so IsDown is not queried while input is
        /// blocked.
        /// </summary>
        private static bool Hotkey(ConfigEntry<KeyboardShortcut> entry, bool blocked)
        {
            return entry != null && !blocked && entry.Value.IsDown();
        }

        /// <summary>
        /// True while the console or menu shows, chat has focus, or the local player exists and is
        /// dead. With no local player, input counts as not blocked.
        /// </summary>
        private static bool Blocked()
        {
            if (Console.IsVisible() || Menu.IsVisible())
            {
                return true;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true;
            }

            Player player = Player.m_localPlayer;
            return player != null && player.IsDead();
        }

        /// <summary>
        /// Starts a 1.5 s window in which a visible pause menu leaves the open panel alone.
        /// </summary>
        internal void BeginMenuCloseGrace()
        {
            menuCloseGraceTimer = MenuCloseGraceDuration;
        }

        internal void EndMenuCloseGrace()
        {
            menuCloseGraceTimer = 0f;
        }

        /// <summary>
        /// Menu.IsVisible is discounted in frames where UnifiedPopup was visible, so such frames
        /// neither close the panel nor get their menu hidden by the suppress timer.
        /// </summary>
        private static bool PauseMenuVisible()
        {
            return Menu.IsVisible() && !UnifiedPopup.WasVisibleThisFrame();
        }

        /// <summary>
        /// Always logs. The on-screen message needs a local player, so without one the text goes
        /// only to the log.
        /// </summary>
        private void Notify(string text)
        {
            Logger.LogInfo(text);
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, text);
            }
        }

        /// <summary>
        /// Raised by Jotunn's GUIManager. The panel is only invalidated here, not rebuilt.
        /// </summary>
        private void OnCustomGuiAvailable()
        {
            if (Panel != null)
            {
                Panel.Invalidate();
            }
        }
    }
}
