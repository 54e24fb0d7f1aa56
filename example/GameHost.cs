// The host's part, played for the plug-in: BepInEx's loading, the game's base world, its frames
// and the player's input, read as commands. The example program and the tests both run through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Runs the XRays plug-in against a scripted scene. The constructor empties the static scene
    /// list and resets time, input, cursor and fog before building the world. Load adds the plug-in
    /// and raises the GUI event, and each Run line ends in one Frame that calls the plug-in's
    /// Update. The scene list, time and input are static, so a new GameHost replaces the previous
    /// one's world instead of holding a second one beside it.
    /// </summary>
    public class GameHost : IDisposable
    {
        // Every command line is one frame of this length.
        public const float FrameTime = 0.1f;

        /// <summary>
        /// The object that carries the plug-in. It is null before Load and after Unload, and Frame
        /// skips Update while it is null.
        /// </summary>
        private GameObject manager;
        /// <summary>
        /// The EventTrigger last entered by Hover, so the next Hover can send it a pointer exit
        /// first. It stays null until a hover finds a trigger.
        /// </summary>
        private EventTrigger hovered;

        /// <summary>
        /// Set by Load and left in place by Unload. Set reads its Config, so set commands must come
        /// after Load.
        /// </summary>
        public XRays.XRays Plugin { get; private set; }

        public GameHost(string bepInExRoot)
        {
            // Destroys every root object an earlier host left, with its children, running
            // OnDestroy on their MonoBehaviours. BuildWorld then starts from an empty scene list.
            SceneObjects.Clear();
            Paths.SetRoot(bepInExRoot);
            // A new game starts well after the last one, so nothing timed from before carries over.
            Time.realtimeSinceStartup += 1000f;
            Input.ReleaseAll();
            Input.mousePosition = Vector3.zero;
            // Locked is also what GUIManager.BlockInput(false) sets, so a run starts as if no GUI
            // held the cursor.
            Cursor.lockState = CursorLockMode.Locked;
            // Show prints this flag as the fog state, so the fog reads as on at the start.
            RenderSettings.fog = true;
            BuildWorld();
        }

        // The game's base world: each visible thing with a renderer and a collider.
        private static void BuildWorld()
        {
            // Visible, at the origin, and made the local player, so game code that asks for the
            // local player gets this object.
            Player player = Make("Player", null, new Vector3(0f, 0f, 0f), true, typeof(Player)).GetComponent<Player>();
            Player.m_localPlayer = player;
            // Made without visible, so it has no renderer and Show never lists it. It starts 1.6
            // above the player.
            Make("Main Camera", null, new Vector3(0f, 1.6f, 0f), false, typeof(GameCamera), typeof(Camera));

            // Make sets world positions, so the sky layers below stand at heights 300 down to 260
            // whatever their parent. Only the three cloud layers are linked into EnvMan's fields;
            // Mist and Water can be reached only by name.
            EnvMan env = Make("_EnvMan", null, new Vector3(0f, 300f, 0f), false, typeof(EnvMan)).GetComponent<EnvMan>();
            env.m_clouds = Make("Clouds", env.transform, new Vector3(0f, 300f, 0f), true).GetComponent<MeshRenderer>();
            env.m_rainClouds = Make("RainClouds", env.transform, new Vector3(0f, 290f, 0f), true).GetComponent<MeshRenderer>();
            env.m_rainCloudsDownside = Make("RainCloudsDownside", env.transform, new Vector3(0f, 280f, 0f), true).GetComponent<MeshRenderer>();
            Make("Mist", env.transform, new Vector3(0f, 270f, 0f), true);
            Make("Water", env.transform, new Vector3(0f, 260f, 0f), true);

            // A sphere of radius 50 centred 60 below the origin, so its top is at y = -10, under
            // the player.
            Make("Terrain", null, new Vector3(0f, -60f, 0f), true, typeof(Heightmap)).GetComponent<SphereCollider>().radius = 50f;
            // The volume has no renderer; its surface child at (0, -2, 40) does, with a small
            // collider of radius 3.
            WaterVolume volume = Make("WaterVolume", null, new Vector3(0f, -2f, 40f), false, typeof(WaterVolume)).GetComponent<WaterVolume>();
            volume.m_waterSurface = Make("WaterSurface", volume.transform, new Vector3(0f, -2f, 40f), true).GetComponent<MeshRenderer>();
            volume.m_waterSurface.GetComponent<SphereCollider>().radius = 3f;

            // grass_patch sits two levels down, under _ClutterSystem and then grassroot, at (3, 0,
            // 8). It is visible and carries an InstanceRenderer.
            GameObject clutter = Make("_ClutterSystem", null, Vector3.zero, false, typeof(ClutterSystem));
            GameObject grassroot = Make("grassroot", clutter.transform, Vector3.zero, false);
            Make("grass_patch", grassroot.transform, new Vector3(3f, 0f, 8f), true, typeof(InstanceRenderer));

            // The HUD roots have no renderers. Show reads Hud's root activeSelf, and it counts the
            // creature plates as hidden only once a CanvasGroup with alpha 0 is on EnemyHudRoot;
            // none is there at the start.
            Hud hud = Make("Hud", null, Vector3.zero, false, typeof(Hud)).GetComponent<Hud>();
            hud.m_rootObject = Make("hudroot", hud.transform, Vector3.zero, false);
            EnemyHud enemyHud = Make("EnemyHud", null, Vector3.zero, false, typeof(EnemyHud)).GetComponent<EnemyHud>();
            enemyHud.m_hudRoot = Make("EnemyHudRoot", enemyHud.transform, Vector3.zero, false);

            // Three buttons under MenuRoot, of which only Continue has a listener, and it hides
            // the menu. Settings is handed to the menu as m_settingsButton, and Logout does
            // nothing.
            Menu menu = Make("Menu", null, Vector3.zero, false, typeof(Menu)).GetComponent<Menu>();
            menu.m_root = Make("MenuRoot", menu.transform, Vector3.zero, false).transform;
            GameObject column = Make("MenuButtons", menu.m_root, Vector3.zero, false);
            MenuButton("Continue", column.transform).onClick.AddListener(menu.Hide);
            menu.m_settingsButton = MenuButton("Settings", column.transform);
            MenuButton("Logout", column.transform);
            // The menu starts closed. Click and Hover search only texts on active objects, so
            // these buttons can be reached only after the menu command opens it.
            menu.m_root.gameObject.SetActive(false);

            Make("Chat", null, Vector3.zero, false, typeof(Chat));
        }

        /// <summary>
        /// Parents with worldPositionStays false and then assigns position, which is a world
        /// position, so the object ends up at the numbers given whatever its parent. A visible
        /// object gets its MeshRenderer and SphereCollider before the listed components, so their
        /// Awake, run inside AddComponent, can already find them.
        /// </summary>
        private static GameObject Make(string name, Transform parent, Vector3 position, bool visible, params Type[] components)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            if (visible)
            {
                go.AddComponent<MeshRenderer>();
                go.AddComponent<SphereCollider>();
            }
            foreach (Type type in components)
            {
                go.AddComponent(type);
            }
            return go;
        }

        /// <summary>
        /// Builds a Button with a child Text holding the label, the same shape as
        /// GUIManager.CreateButton. That is the shape Click looks for (a Text whose parent has a
        /// Button) and the one Show reads back through the child Text.
        /// </summary>
        private static Button MenuButton(string label, Transform column)
        {
            GameObject go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(column, false);
            GameObject text = new GameObject("Text", typeof(RectTransform), typeof(Text));
            text.transform.SetParent(go.transform, false);
            text.GetComponent<Text>().text = label;
            return go.GetComponent<Button>();
        }

        // Loads the plug-in as BepInEx does, then makes the GUI as Jötunn does when the scene loads.
        public void Load()
        {
            manager = new GameObject("BepInEx_Manager");
            Plugin = manager.AddComponent<XRays.XRays>();
            GUIManager.MakeCustomGUI();
        }

        // The game quits: the plug-in's object is destroyed.
        public void Unload()
        {
            // Destroy runs the plug-in's OnDestroy at once. Clearing manager means a second
            // Unload, such as Dispose after Unload, does nothing.
            if (manager != null)
            {
                Object.Destroy(manager);
            }
            manager = null;
        }

        public void Dispose()
        {
            Unload();
        }

        // One frame: the time moves on, the plug-in's Update runs, the keys are let go.
        public void Frame()
        {
            // Both clocks move before Update, so the plug-in sees this frame's time. Keys are
            // released after Update, so a key pressed by one command is down for exactly one
            // Update.
            Time.deltaTime = FrameTime;
            Time.realtimeSinceStartup += FrameTime;
            if (manager != null)
            {
                manager.SendMessage("Update");
            }
            Input.ReleaseAll();
        }

        /// <summary>
        /// Returns the first object in creation order with exactly that name, active or not, or
        /// null. A destroy command with an unknown name therefore does nothing, because Destroy
        /// ignores null.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in SceneObjects.Snapshot())
            {
                if (go.name == name)
                {
                    return go;
                }
            }
            return null;
        }

        // One command line, then its frame (wait runs as many frames as the seconds take).
        public void Run(string line)
        {
            // Blank lines and lines starting with # return before the echo and run no frame. Every
            // other line, an unknown command included, ends with one Frame.
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                return;
            }
            System.Console.WriteLine("> " + line);
            // The command is the text up to the first space, and the rest is trimmed, so "set
            // A/B=1" gives command set and rest A/B=1.
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            switch (command)
            {
                // RemoveEmptyEntries lets arguments be separated by more than one space.
                case "spawn": Spawn(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)); break;
                case "destroy": Object.Destroy(Find(rest)); break;
                case "aim": Aim(rest); break;
                case "press": Press(rest); break;
                case "click": Click(rest); break;
                case "hover": Hover(rest); break;
                case "menu": Menu.instance.Show(); break;
                case "set": Set(rest); break;
                // Remakes the GUI as a scene load does: the old CustomGUIFront is destroyed and
                // OnCustomGUIAvailable is raised again.
                case "scene": GUIManager.MakeCustomGUI(); break;
                case "show": Show(); break;
                case "wait":
                    // Seconds become frames by rounding. wait 0.5 gives 5 frames: the loop runs 4
                    // and the Frame after the switch runs the fifth. wait 0.04 rounds to 0, so the
                    // loop runs none, but the one frame every line gets still follows.
                    int frames = (int)Math.Round(float.Parse(rest, CultureInfo.InvariantCulture) / FrameTime);
                    for (int i = 1; i < frames; i++)
                    {
                        Frame();
                    }
                    break;
                default: System.Console.WriteLine("unknown command: " + command); break;
            }
            Frame();
        }

        // spawn <Component>[,<Component>] <name> <x> <y> <z> [<parent>], with - for no component.
        private static void Spawn(string[] args)
        {
            List<Type> components = new List<Type>();
            if (args[0] != "-")
            {
                // Every component name is resolved by full name in the assembly that holds Player
                // before anything is made, so one unknown name prints a message and spawns
                // nothing.
                foreach (string typeName in args[0].Split(','))
                {
                    Type type = typeof(Player).Assembly.GetType(typeName);
                    if (type == null)
                    {
                        System.Console.WriteLine("no game component named " + typeName);
                        return;
                    }
                    components.Add(type);
                }
            }
            // args[1] is the name and args[2] to args[4] the world position. For example, spawn -
            // Rock 1 0 5 makes a visible Rock at (1, 0, 5) with no extra component.
            Vector3 position = new Vector3(Number(args[2]), Number(args[3]), Number(args[4]));
            Transform parent = args.Length > 5 ? Find(args[5]).transform : null;
            // Made at the root and then moved under the parent with worldPositionStays true, so it
            // keeps the world position given. Spawned objects are always visible.
            GameObject go = Make(args[1], null, position, true, components.ToArray());
            if (parent != null)
            {
                go.transform.SetParent(parent, true);
            }
        }

        /// <summary>
        /// With the invariant culture, a point is the decimal separator whatever the system locale.
        /// </summary>
        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        // The camera looks at the object.
        private static void Aim(string name)
        {
            Transform camera = GameCamera.instance.transform;
            // For the Main Camera's start at (0, 1.6, 0) and WaterSurface at (0, -2, 40), the
            // difference is (0, -3.6, 40), length about 40.16. That normalizes to about (0, -0.09,
            // 0.996).
            camera.forward = (Find(name).transform.position - camera.position).normalized;
        }

        private static void Press(string keys)
        {
            List<KeyCode> codes = new List<KeyCode>();
            // Keys are KeyCode names joined by '+' and matched ignoring case, so press
            // leftcontrol+x holds both for the next Update. A name that is not a KeyCode makes
            // Enum.Parse throw.
            foreach (string key in keys.Split('+'))
            {
                codes.Add((KeyCode)Enum.Parse(typeof(KeyCode), key.Trim(), true));
            }
            Input.Press(codes.ToArray());
        }

        // The button with that label, or the checkbox of the row with that label.
        private static void Click(string label)
        {
            // Searches texts on active objects only, in scene order. A matching text with neither
            // a Button parent nor a checkbox beside it is passed over, and the search goes on to
            // the next text with that label.
            foreach (Text text in Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            {
                if (text.text != label)
                {
                    continue;
                }
                Button button = text.transform.parent != null ? text.transform.parent.GetComponent<Button>() : null;
                if (button != null)
                {
                    button.onClick.Invoke();
                    return;
                }
                Toggle toggle = ToggleBeside(text);
                if (toggle != null)
                {
                    // The checkbox is flipped by setting isOn, not through a pointer event.
                    toggle.isOn = !toggle.isOn;
                    return;
                }
            }
            System.Console.WriteLine("nothing to click: " + label);
        }

        // The checkbox of a label: the nearest one left of it in the same row (same parent, same
        // height), with no other text between them.
        private static Toggle ToggleBeside(Text text)
        {
            Transform nearest = null;
            Vector2 label = text.rectTransform.anchoredPosition;
            foreach (Transform sibling in text.transform.parent)
            {
                RectTransform rect = sibling as RectTransform;
                // The label itself and siblings that hold neither a Toggle nor a Text take no
                // part, so an image lying between them does not break the pairing.
                if (rect == null || sibling == text.transform || (sibling.GetComponent<Toggle>() == null && sibling.GetComponent<Text>() == null))
                {
                    continue;
                }
                // Compares exact heights and takes the largest x not past the label's, and only a
                // Toggle counts as the result. With a Toggle at x 10, text A at 40 and text B at
                // 80 in one row, A gets the Toggle, but B gets null because A is nearer.
                if (rect.anchoredPosition.y == label.y && rect.anchoredPosition.x <= label.x
                    && (nearest == null || rect.anchoredPosition.x > ((RectTransform)nearest).anchoredPosition.x))
                {
                    nearest = sibling;
                }
            }
            return nearest != null ? nearest.GetComponent<Toggle>() : null;
        }

        // The pointer leaves the last control and enters the one with that label.
        private void Hover(string label)
        {
            foreach (Text text in Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            {
                if (text.text != label)
                {
                    continue;
                }
                // The trigger may sit on the Text or on its parent, as with a button's label. A
                // matching text with neither is skipped.
                EventTrigger trigger = text.GetComponent<EventTrigger>();
                if (trigger == null && text.transform.parent != null)
                {
                    trigger = text.transform.parent.GetComponent<EventTrigger>();
                }
                if (trigger == null)
                {
                    continue;
                }
                // Exit goes to the previous control before enter goes to the new one, even when
                // both are the same control, as when the same label is hovered twice.
                if (hovered != null)
                {
                    hovered.OnPointerExit(new PointerEventData());
                }
                hovered = trigger;
                trigger.OnPointerEnter(new PointerEventData());
                return;
            }
            System.Console.WriteLine("nothing to hover: " + label);
        }

        // set <Section>/<Key>=<value>, as the in-game configuration manager changes a setting.
        private void Set(string text)
        {
            int equals = text.IndexOf('=');
            string path = text.Substring(0, equals);
            // Tries each '/' in turn as the split between section and key, leftmost first, so
            // A/B/C=1 tries section A with key B/C, then section A/B with key C. The first that
            // exists takes the value. A path with no '/' makes no attempt and prints the message.
            for (int slash = path.IndexOf('/'); slash >= 0; slash = path.IndexOf('/', slash + 1))
            {
                try
                {
                    // BepInEx's indexer throws KeyNotFoundException for a definition the config
                    // does not hold, which moves the loop on to the next split. The value, all the
                    // text after the first '=', is parsed as the entry's own type.
                    Plugin.Config[new ConfigDefinition(path.Substring(0, slash), path.Substring(slash + 1))]
                        .SetSerializedValue(text.Substring(equals + 1));
                    return;
                }
                catch (KeyNotFoundException)
                {
                }
            }
            System.Console.WriteLine("no setting " + path);
        }

        // Each object and whether its renderers are hidden, the HUD, the fog, the pause menu, and
        // the texts and checkboxes of the open panel and tip.
        private static void Show()
        {
            // This is null until the GUI is made, and then no panel lines are printed.
            GameObject front = GUIManager.CustomGUIFront;
            foreach (GameObject go in SceneObjects.Snapshot())
            {
                // Only objects with a Renderer are listed, in creation order, so objects made
                // without visible never appear.
                Renderer renderer = go.GetComponent<Renderer>();
                if (renderer != null)
                {
                    bool hidden = !renderer.enabled || renderer.forceRenderingOff;
                    System.Console.WriteLine("object " + go.name + ": " + (hidden ? "hidden" : "shown"));
                }
            }
            // The plates count as hidden only when EnemyHudRoot has a CanvasGroup whose alpha is
            // exactly 0; with no CanvasGroup they read as shown.
            CanvasGroup plates = EnemyHud.instance.m_hudRoot.GetComponent<CanvasGroup>();
            System.Console.WriteLine("HUD: " + (Hud.instance.m_rootObject.activeSelf ? "shown" : "hidden")
                + ", creature plates: " + (plates != null && plates.alpha == 0f ? "hidden" : "shown")
                + ", fog: " + (RenderSettings.fog ? "on" : "off"));
            if (Menu.IsVisible())
            {
                List<string> rows = new List<string>();
                // Each Button under MenuRoot prints its label, in child order. The menu as
                // BuildWorld makes it gives "menu: Continue | Settings | Logout".
                foreach (Button button in Menu.instance.m_root.GetComponentsInChildren<Button>())
                {
                    rows.Add(button.GetComponentInChildren<Text>(true).text);
                }
                System.Console.WriteLine("menu: " + string.Join(" | ", rows));
            }
            if (front != null)
            {
                // The texts of one row (same parent, same height) go on one line.
                string line = null;
                Text last = null;
                // Texts under inactive objects are skipped. The walk is depth first in child
                // order, so a row's texts join only when they come one after another. A row is
                // printed when the next text starts a new one, and the last row after the loop.
                foreach (Text text in front.GetComponentsInChildren<Text>())
                {
                    bool sameRow = last != null && last.transform.parent == text.transform.parent
                        && last.rectTransform.anchoredPosition.y == text.rectTransform.anchoredPosition.y;
                    if (!sameRow && line != null)
                    {
                        System.Console.WriteLine(line);
                    }
                    // A row takes its prefix from its first text's parent: tip for XRaysTip, panel
                    // otherwise. Later texts join with three spaces, so a row with a checked A and
                    // an unchecked B prints "panel: [x] A   [ ] B".
                    line = sameRow ? line + "   " + Describe(text) : (text.transform.parent.name == "XRaysTip" ? "tip: " : "panel: ") + Describe(text);
                    last = text;
                }
                if (line != null)
                {
                    System.Console.WriteLine(line);
                }
            }
        }

        private static string Describe(Text text)
        {
            // Line breaks become " | " so that each text stays on one output line.
            string words = text.text.Replace("\n", " | ");
            // A button's label prints in brackets, such as [OK], and a label with a checkbox
            // beside it gets [x] or [ ] in front. A Toggle itself prints nothing except through
            // the text to its right.
            if (text.transform.parent.GetComponent<Button>() != null)
            {
                return "[" + words + "]";
            }
            Toggle toggle = ToggleBeside(text);
            return toggle != null ? "[" + (toggle.isOn ? "x" : " ") + "] " + words : words;
        }
    }
}
